/*
 * Measures, lays out and draws one menu element (text, background image or 3D model) through the
 * shared GuiManager font state, and reports where the mouse hits it. Layout turns the measured
 * content into ContentSize and folds it into Offset, and Draw calls Layout again after switching
 * fonts, then draws in order the slot entry, background, text, selection arrows and slider arrows.
 * Static fields carry state between entries within one pass: focused entries grow ParentBounds,
 * and unfocused ones compete through TrySelectNeighbour for SelectedEntry by lowest SelectedScore.
 * Label text comes from CachedText or localized sources, optionally formatted with bound script
 * values.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

public class MenuEntry
{
    public override string ToString()
    {
        return Label ?? "--null--";
    }

    /// <summary>
    /// Copies layout and style values only; bindings, text sources, backgrounds other than
    /// DefaultBackground, slots and Flags keep their current values. DefaultState is filled in
    /// place through its own CopyFrom, so this entry keeps its own TextStyle object instead of
    /// sharing the source's.
    /// </summary>
    public void CopyFrom(MenuEntry source)
    {
        MaxLineWidth = source.MaxLineWidth;
        ShrinkWidth = source.ShrinkWidth;
        this.Offset = source.Offset;
        CurrentState = source.CurrentState;
        DefaultState.CopyFrom(source.DefaultState);
        DefaultBackground = source.DefaultBackground;
        ContentSize = source.ContentSize;
    }

    /// <summary>
    /// Turns a measured extent into the anchor offset that Layout subtracts from Offset. For
    /// example, an 80-pixel width gives 0 for Start2, 40 for Center and 80 for End.
    /// </summary>
    public static float ScaleForAlignment(float size, GuiManager.TextAlign align)
    {
        var result = 0f;
        switch(align)
        {
        case GuiManager.TextAlign.Start2:
            {
                result = 0f;
                break;
            }
        case GuiManager.TextAlign.Center:
            {
                result = size * 0.5f;
                break;
            }
        case GuiManager.TextAlign.End:
        default:
            {
                result = size;
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Offset is first given back the previous ContentSize and at the end loses the new one, so it
    /// always equals the base offset minus the current alignment anchor. For example, a
    /// 100-pixel-wide centred text gives ContentSize.x 50 and moves Offset 50 left; with Start2 and
    /// a left padding of 4, ContentSize.x becomes -4 and Offset moves 4 right. m_MaxPixelPerLine is
    /// set only while measuring and is reset to 0 before returning.
    /// </summary>
    public void Layout(string text = null, bool updateBindings = true)
    {
        if(updateBindings) UpdateBindings();
        this.Offset += ContentSize;
        GuiManager.m_MaxPixelPerLine = MaxLineWidth;
        var hasText = HasTextSource();
        var hasImage = Background != null || ModelSource != null;
        // An explicit text wins, then an image or model (measured by Bounds), then the entry's own
        // text; RawText measures CachedText as is, otherwise the formatted label is wrapped.
        if(text != null)
        {
        GuiManager.MeasureWrappedText(out ContentSize, text);
        }
        else if(hasImage)
        {
        ContentSize = Bounds.size;
        }
        else if(hasText)
        {
        if((Flags&MenuFlags.RawText) != 0)
        {
        GuiManager.MeasureWrappedText(out ContentSize, CachedText);
        }
        else
        {
        GuiManager.WrapText(out ContentSize, (Flags&MenuFlags.Wrapped) != 0, GetFormattedLabel());
        }
        }
        else
        {
        ContentSize = Bounds.size;
        }
        // Both slots are sized from the unaligned content size, before ScaleForAlignment turns
        // ContentSize into an anchor.
        if(LeftSlot != null)
        {
        LeftSlot.Size = ContentSize;
        }
        if(RightSlot != null)
        {
        RightSlot.Size = ContentSize;
        }
        // HorizontalAlign and VerticalAlign scale the size: Start keeps 0,
        // Center keeps half, and End or any other value keeps the full size.
        ContentSize.x = ScaleForAlignment(ContentSize.x, GuiManager.m_Font.HorizontalAlign);
        ContentSize.y = ScaleForAlignment(ContentSize.y, GuiManager.m_Font.VerticalAlign);
        // With both text and an image, Bounds is moved so the image is placed relative to the text
        // anchor: its position becomes the text anchor minus the image anchor, and ContentSize
        // ends up as the text anchor.
        if(hasText&hasImage && text == null)
        {
        Bounds.position = -ContentSize;
        GuiManager.WrapText(out ContentSize, (Flags&MenuFlags.Wrapped) != 0, GetFormattedLabel());
        ContentSize.x = ScaleForAlignment(ContentSize.x, GuiManager.m_Font.HorizontalAlign);
        ContentSize.y = ScaleForAlignment(ContentSize.y, GuiManager.m_Font.VerticalAlign);
        Bounds.position += ContentSize;
        }
        // Padding pushes the text inwards from the aligned side: Start2 adds the left or bottom
        // padding and End subtracts the right or top padding; Center adds nothing. With an image,
        // Bounds is shifted back so the image does not move with the text.
        if(hasText)
        {
        var padding = Vector2.zero;
        switch(GuiManager.m_Font.HorizontalAlign)
        {
        case GuiManager.TextAlign.Start2:
            {
            padding.x = DefaultState.Padding.Left;
            break;
            }
        case GuiManager.TextAlign.End:
            {
            padding.x = -DefaultState.Padding.Right;
            break;
            }
        }
        switch(GuiManager.m_Font.VerticalAlign)
        {
        case GuiManager.TextAlign.Start2:
            {
            padding.y = DefaultState.Padding.Bottom;
            break;
            }
        case GuiManager.TextAlign.End:
            {
            padding.y = -DefaultState.Padding.Top;
            break;
            }
        }
        ContentSize -= padding;
        if(hasImage)
        {
        Bounds.position -= padding;
        }
        }
        this.Offset -= ContentSize;
        GuiManager.m_MaxPixelPerLine = 0f;
    }

    /// <summary>
    /// Index 0 evaluates ValueBinding itself, and any other index evaluates the node after it; a
    /// missing binding or missing next node yields an empty string. ActiveEntry is set first so the
    /// evaluated script can see which entry asked.
    /// </summary>
    public string GetBoundText(int index = 0)
    {
        var result = string.Empty;

        if(ValueBinding != null)
        {
        ActiveEntry = this;
        if(index != 0)
        {
        if(ValueBinding.Next != null)
        {
        result = ((ScriptNode)ValueBinding.Next).GetString(null);
        }
        }
        else
        {
        result = ValueBinding.GetString(null);
        }
        }

        return result;
    }

    /// <summary>
    /// Splits a binding such as "A+B" on '+' and joins the localized names with " + ". The
    /// localization prefix is the attached input's TypeTag at player+3; a negative player leaves it
    /// null, and concatenating null adds nothing.
    /// </summary>
    public static string GetBindingDisplayName(string binding, int player)
    {
        var parts = GameUtils.SplitOn(binding, '+');
        var text = string.Empty;
        var prefix = player >= 0? GameSystem.m_pAttachedInput[player+3].TypeTag : null;
        for(var i = 0; i<parts.Length; i ++)
        {
        var part = parts[i];
        if(i>0)
        {
        text += " + ";
        }
        // Analog parts build a key of "Axe", the text after the first space, and '<' for
        // AnalogAxeNeg or '>' otherwise. For example "AnalogAxeNeg X" looks up prefix+"AxeX<" and
        // falls back to "Axe X <".
        if(GameUtils.StartsWithAt(part, "Analog", 0))
        {
        var key = "Axe";
        var axis = string.Empty;
        var space = part.IndexOf(' ');
        if(space >= 0)
        {
        axis = part.Substring(space+1);
        key += axis;
        }
        var sign = GameUtils.StartsWithAt(part, "AnalogAxeNeg", 0) ? '<' : '>';
        key += sign.ToString();
        var localized = MenuManager.GetLocalizedText(prefix+key, false, false);
        text += localized != null ? localized : "Axe "+axis+" "+sign.ToString();
        }
        else
        {
        // Other parts try prefix+name+suffix first, for example "Button 2" as "Button2", then
        // prefix+name with the suffix appended after a space, and finally the raw part text.
        var name = part;
        var suffix = string.Empty;
        var space = part.IndexOf(' ');
        if(space >= 0)
        {
        name = part.Substring(0, space);
        suffix = part.Substring(space+1);
        }
        var localized = MenuManager.GetLocalizedText(prefix+name+suffix, false, false);
        if(localized != null)
        {
        text += localized;
        }
        else
        {
        localized = MenuManager.GetLocalizedText(prefix+name, false, false);
        text += localized != null ? localized+" "+suffix : part;
        }
        }
        }
        return text;
    }

    /// <summary>
    /// The right slot is used only when the entry is focused and has one; otherwise the left slot,
    /// which may be null.
    /// </summary>
    public Slot SelectSlot(bool focused)
    {
        return focused&&RightSlot != null ? RightSlot : LeftSlot;
    }

    /// <summary>
    /// With a Loader the image comes from its cache; otherwise the current Background is released
    /// before Image.GetOrCreate replaces it. The HasBackground flag then tracks whether the new
    /// image has a round size.
    /// </summary>
    public void LoadBackground(string name)
    {
        if(Loader != null)
        {
        Background = Loader.Load(name, true);
        }
        else
        {
        if(Background != null)
        {
        Background.Release();
        }
        Background = Image.GetOrCreate(name, true, false);
        }
        if(Background.HasRoundSize())
        {
        Flags |= MenuFlags.HasBackground;
        }
        else
        {
        Flags &= (~MenuFlags.HasBackground);
        }
    }

    /// <summary>
    /// Sends the menu command first, then records this entry, its rect, its target point and its
    /// score as the current navigation candidate that later entries must beat.
    /// </summary>
    public void RegisterSelection(Rect rect, Vector2 point, float score)
    {
        MenuManager.SendMenuCommand(ItemSlot.Frame05, true, ItemSlot.Frame01, false);
        SelectedEntry = this;
        SelectedBounds = rect;
        SelectedPoint = point;
        SelectedScore = score;
    }

    /// <summary>
    /// Navigation candidate test run by every unfocused, interactive entry. Role01 and Role03
    /// compare on the y axis, Role04 and the default on the x axis. The rect counts as lying in the
    /// direction only if both its near edge and its centre are more than 1 unit past ParentBounds;
    /// otherwise the entry can continue only when a Directional flag is set and CanMoveTo allows
    /// it.
    /// </summary>
    public void TrySelectNeighbour(Rect rect)
    {
        var inDirection = false;
        switch(Direction)
        {
        case MenuDirection.Role01:
            {
            inDirection = rect.yMin<ParentBounds.yMin-1f && rect.center.y<ParentBounds.center.y-1f;
            break;
            }
        case MenuDirection.Role03:
            {
            inDirection = rect.yMax>ParentBounds.yMax+1f && rect.center.y>ParentBounds.center.y+1f;
            break;
            }
        case MenuDirection.Role04:
            {
            inDirection = rect.xMin<ParentBounds.xMin-1f && rect.center.x<ParentBounds.center.x-1f;
            break;
            }
        default:
            {
            inDirection = rect.xMax>ParentBounds.xMax+1f && rect.center.x>ParentBounds.center.x+1f;
            break;
            }
        }
        if(!inDirection && (Flags&MenuFlags.Directional) == 0)
        {
        return;
        }
        Vector2 from;
        Vector2 to;
        // DirectionVectors is indexed by the direction's value minus one, giving the unit axis
        // that alignment is measured against.
        var axis = DirectionVectors[(int)(Direction-1)];
        float edge;
        // from is the midpoint of the focused bounds' edge facing the direction. to lies on the
        // candidate's facing edge, with its cross-axis coordinate clamped to the focused centre:
        // the candidate's nearest edge if it lies wholly to one side, else the centre itself.
        switch(Direction)
        {
        case MenuDirection.Role01:
            {
            from = new Vector2(ParentBounds.center.x, ParentBounds.yMin);
            edge = rect.xMax<ParentBounds.center.x ? rect.xMax : rect.xMin>ParentBounds.center.x ? rect.xMin : ParentBounds.center.x;
            to = new Vector2(edge, rect.yMax);
            break;
            }
        case MenuDirection.Role03:
            {
            from = new Vector2(ParentBounds.center.x, ParentBounds.yMax);
            edge = rect.xMax<ParentBounds.center.x ? rect.xMax : rect.xMin>ParentBounds.center.x ? rect.xMin : ParentBounds.center.x;
            to = new Vector2(edge, rect.yMin);
            break;
            }
        case MenuDirection.Role04:
            {
            from = new Vector2(ParentBounds.xMin, ParentBounds.center.y);
            edge = rect.yMax<ParentBounds.center.y ? rect.yMax : rect.yMin>ParentBounds.center.y ? rect.yMin : ParentBounds.center.y;
            to = new Vector2(rect.xMax, edge);
            break;
            }
        default:
            {
            from = new Vector2(ParentBounds.xMax, ParentBounds.center.y);
            edge = rect.yMax<ParentBounds.center.y ? rect.yMax : rect.yMin>ParentBounds.center.y ? rect.yMin : ParentBounds.center.y;
            to = new Vector2(rect.xMin, edge);
            break;
            }
        }
        if(!inDirection && !CanMoveTo(from, to))
        {
        return;
        }
        // An existing candidate whose point can still move on to this target is kept.
        if(SelectedEntry != null && SelectedEntry.CanMoveTo(SelectedPoint, to))
        {
        return;
        }
        // Cross-axis distance weighs 0.475 for the y-axis directions and 1.5 for the others, where
        // a nearly straight line (cosine above 0.9975) also cuts the score to a third. For
        // example, a default-direction delta of (10, 3) gives 10 + 4.5 = 14.5, and 4.785 if
        // straight. Lerp(2, 1, alignment) then doubles the score at 90 degrees and leaves it
        // unchanged when aligned; Mathf.Lerp clamps, so backward candidates are doubled.
        var alignment = Vector2.Dot((rect.center-ParentBounds.center).normalized, axis);
        var straight = alignment>0.9975f;
        float score;
        var delta = to-from;
        switch(Direction)
        {
        case MenuDirection.Role01:
        case MenuDirection.Role03:
            {
            score = Mathf.Abs(delta.y)+Mathf.Abs(delta.x)*0.475f;
            break;
            }
        default:
            {
            score = Mathf.Abs(delta.x)+Mathf.Abs(delta.y)*1.5f;
            if(straight)
            {
            score *= 0.33f;
            }
            break;
            }
        }
        score *= Mathf.Lerp(2f, 1f, alignment);
        // The candidate replaces the current one when none exists, when it scores lower, or when
        // its target can move on to the current one's point; a replaced candidate passes its
        // matching blocked flag on first.
        if(SelectedEntry == null || score<SelectedScore || CanMoveTo(to, SelectedPoint))
        {
        if(SelectedEntry != null)
        {
        InheritDirection(SelectedEntry);
        }
        RegisterSelection(rect, to, score);
        }
    }

    /// <summary>
    /// Returns true only when a Directional flag is set and the blocked flag paired with the
    /// current Direction is set, and to lies more than 0.5 units past from on that direction's axis
    /// and side; every other case returns false.
    /// </summary>
    public bool CanMoveTo(Vector2 from, Vector2 to)
    {
        if((Flags&MenuFlags.Directional) != 0)
        {
        switch(Direction)
        {
        case MenuDirection.Role01:
            {
            if((Flags&MenuFlags.LeftBlocked) != 0 && to.y<from.y-0.5f)
            {
            return true;
            }
            break;
            }
        case MenuDirection.Role03:
            {
            if((Flags&MenuFlags.RightBlocked) != 0 && to.y>from.y+0.5f)
            {
            return true;
            }
            break;
            }
        case MenuDirection.Role04:
            {
            if((Flags&MenuFlags.UpBlocked) != 0 && to.x<from.x-0.5f)
            {
            return true;
            }
            break;
            }
        default:
            {
            if((Flags&MenuFlags.DownBlocked) != 0 && to.x>from.x+0.5f)
            {
            return true;
            }
            break;
            }
        }
        }
        return false;
    }

    /// <summary>
    /// Copies onto this entry only the blocked flag paired with the current Direction, and only if
    /// the other entry has it; no flag is ever cleared.
    /// </summary>
    public void InheritDirection(MenuEntry other)
    {
        if((other.Flags&MenuFlags.Directional) != 0)
        {
        switch(Direction)
        {
        case MenuDirection.Role01:
            {
            if((other.Flags&MenuFlags.LeftBlocked) != 0)
            {
            Flags |= MenuFlags.LeftBlocked;
            return;
            }
            break;
            }
        case MenuDirection.Role03:
            {
            if((other.Flags&MenuFlags.RightBlocked) != 0)
            {
            Flags |= MenuFlags.RightBlocked;
            return;
            }
            break;
            }
        case MenuDirection.Role04:
            {
            if((other.Flags&MenuFlags.UpBlocked) != 0)
            {
            Flags |= MenuFlags.UpBlocked;
            return;
            }
            break;
            }
        default:
            {
            if((other.Flags&MenuFlags.DownBlocked) != 0)
            {
            Flags |= MenuFlags.DownBlocked;
            return;
            }
            break;
            }
        }
        }
    }

    /// <summary>
    /// Returns the HitTest result of the entry's own rect, or the slot entry's result when that is
    /// 0. Shared GuiManager font state and DefaultState alpha are changed during drawing and put
    /// back near the end, so the steps must keep this order.
    /// </summary>
    public int Draw(CMenu menu, Vector2 position, MenuFlags flags = 0)
    {
        var origin = position;
        var restoreStyle = false;
        var useSelectedImage = false;
        var result = 0;
        var slotResult = 0;
        Image image = null;
        var savedAlpha = -1f;
        float savedFontAlpha=0;
        float savedOutlineAlpha=0;
        // With HasModel the model name is used as a background image name, and a new image also
        // asks for the style and layout to be restored at the end.
        if(ModelSource != null && (Flags&MenuFlags.HasModel) != 0)
        {
        var modelName = ModelSource.StringValue();
        if(Background == null || (Background.ImageName != modelName))
        {
        LoadBackground(modelName);
        restoreStyle = true;
        }
        }
        UpdateBindings();
        var slot = SelectSlot((flags&MenuFlags.Focused) != 0);
        // The slot entry is drawn first so this entry draws over it. It takes this entry's offset
        // minus the slot padding and grows by twice the padding; for example size (100, 20) with
        // padding (2, 2) gives (104, 24). It is drawn with NoSubmenu, and is focused only when a
        // right slot exists.
        if(slot != null)
        {
        var slotEntry = slot.Entry;
        slotEntry.Offset = this.Offset;
        slotEntry.Offset = slotEntry.Offset - slot.Padding;
        slotEntry.Bounds.size = slot.Size + slot.Padding*2f;
        slotResult = slotEntry.Draw(menu, position, ((RightSlot != null ? (flags&MenuFlags.Focused) : 0)|MenuFlags.NoSubmenu));
        }
        var style = SelectedFont != null ? SelectedFont : (menu != null ? menu.SelectedFont : null);
        // Focused styling copies the entry's or the menu's selected font and swaps in this state's
        // GUI style only for the SetFont call. The original GUI style is then restored on the
        // shared font.
        if((flags&MenuFlags.Focused) != 0 && style != null && (Flags&(MenuFlags.Disabled|MenuFlags.CustomStyle)) == 0 && (flags&MenuFlags.NoSubmenu) == 0)
        {
        style.Font.CopyFrom(style);
        style.Font.FontAsset = style.FontAsset;
        var savedGuiStyle = style.Font.GuiStyle;
        style.Font.GuiStyle = CurrentState.GuiStyle;
        // ForceStyle, or having no TextSource, makes the selected font take its size and spacing
        // metrics from DefaultState.
        if((Flags&MenuFlags.ForceStyle) != 0 || TextSource == null)
        {
        style.Font.FontSize = DefaultState.FontSize;
        style.Font.BaseSize = DefaultState.BaseSize;
        style.Font.LineHeight = DefaultState.LineHeight;
        style.Font.Indent = DefaultState.Indent;
        style.Font.Margin = DefaultState.Margin;
        style.Font.MaxWidth = DefaultState.MaxWidth;
        }
        GuiManager.SetFont(style.Font);
        // Alignment comes from DefaultState and is set after SetFont so that the following Layout
        // anchors the text with it.
        GuiManager.m_Font.HorizontalAlign = DefaultState.HorizontalAlign;
        GuiManager.m_Font.VerticalAlign = DefaultState.VerticalAlign;
        style.Font.GuiStyle = savedGuiStyle;
        Layout(null, false);
        restoreStyle = true;
        }
        else
        {
        // Unfocused, or disabled or custom-styled, entries restart from DefaultState; a focused
        // CustomStyle entry still takes the selected font asset when one exists.
        CurrentState.CopyFrom(DefaultState);
        if((flags&MenuFlags.Focused) != 0 && (Flags&MenuFlags.CustomStyle) != 0 && style != null && style.FontAsset != null)
        {
        CurrentState.FontAsset = style.FontAsset;
        }
        else
        {
        CurrentState.FontAsset = DefaultBackground;
        }
        GuiManager.SetFont(CurrentState);
        // && binds tighter than ||, so Layout runs when a bound value is shown with non-Start2
        // alignment, or whenever the Bordered flag is passed.
        if(ValueBinding != null && GuiManager.m_Font.HorizontalAlign != GuiManager.TextAlign.Start2 || (flags&MenuFlags.Bordered) != 0)
        {
        Layout(null, false);
        }
        }
        position += this.Offset;
        // The fade runs over the last duration seconds before start time plus duration. For
        // example duration 2 with 0.5 seconds left scales the text and background alpha by 0.25;
        // once the time has passed, the entry draws nothing and returns 0.
        if((Flags&MenuFlags.Animated) != 0 && TimeSource != null)
        {
        var duration = TimeSource.GetFloat(1);
        var remaining = (float)(TimeSource.GetDouble(0)+duration-GameUtils.GameTime);
        if(remaining<0f)
        {
        return result;
        }
        if(remaining<duration)
        {
        var fade = remaining/duration;
        savedAlpha = DefaultState.TextColor.a;
        savedFontAlpha = GuiManager.m_Font.TextColor.a;
        savedOutlineAlpha = GuiManager.m_Font.BackgroundColor.a;
        GuiManager.m_Font.TextColor.a *= fade;
        DefaultState.TextColor.a *= fade;
        GuiManager.m_Font.BackgroundColor.a *= fade;
        }
        }
        var rect = Bounds;
        rect.position += position;
        if(ModelSource != null && (Flags&MenuFlags.HasModel) == 0)
        {
        Draw3dModel(position);
        }
        // The hover image is used when focused, or when the mouse is over the rect of a top,
        // non-interactive entry that allows hovering; without a hover image, the shared selected
        // image borrows this background's texture.
        if(Background != null)
        {
        image = Background;
        if((flags&MenuFlags.Focused) != 0 || (HoverBackground != null && (MenuManager.IsTopMenuRendered && ((flags&MenuFlags.Interactive) == 0) && ((Flags&MenuFlags.NoHover) == 0) && rect.Contains(MenuManager.LastMousePos))))
        {
        if(HoverBackground != null)
        {
        image = HoverBackground;
        }
        else if((Flags&MenuFlags.AllowBackground) == 0 && MenuManager.SelectedImage != null && (Flags&MenuFlags.HasBackground) == 0)
        {
        useSelectedImage = true;
        image = MenuManager.SelectedImage;
        if((Flags&MenuFlags.HasBackground) != 0)
        {
        image.roundSize = Background.roundSize;
        image.roundSizeV = Background.roundSizeV;
        image.roundScale = Background.roundScale;
        image.roundScaleV = Background.roundScaleV;
        }
        image.SetTexture(Background.GetTexture());
        }
        }
        if(!image.HasFlag(Image.ImageFlags.Invisible))
        {
        image.Draw(rect, this);
        }
        if(slot == null && (Flags&MenuFlags.NoStats) == 0)
        {
        MenuManager.ItemXrEntry.SetDouble(rect.xMax-origin.x);
        MenuManager.ItemYdEntry.SetDouble(rect.yMax-origin.y);
        }
        if(useSelectedImage)
        {
        // The shared selected image's texture is cleared right after drawing so that it holds no
        // reference to this background.
        MenuManager.SelectedImage.SetTexture(null);
        }
        // Negative sizes are turned into the same area with a positive size so that later hit
        // tests and Contains checks work; a flipped height also moves the text position down by
        // that height.
        if(rect.width<0f)
        {
        var right = rect.xMax;
        rect.width = -rect.width;
        rect.x = right;
        }
        if(rect.height<0f)
        {
        var bottom = rect.yMax;
        rect.height = -rect.height;
        rect.y = bottom;
        position.y -= rect.height;
        }
        }
        // Mouse position along a focused entry becomes a 0 to 1 fraction, for example x 150 over a
        // rect starting at 100 with width 200 gives 0.25. Values outside that range become -1.
        if((flags&MenuFlags.Focused) != 0 && (flags&MenuFlags.Preview) == 0)
        {
        if((Flags&MenuFlags.Vertical) != 0)
        {
        if(MenuManager.LastMousePos.y >= rect.y && MenuManager.LastMousePos.y <= rect.yMax)
        {
        MenuManager.AnalogInput = (MenuManager.LastMousePos.y-rect.y)/rect.height;
        }
        }
        else if(MenuManager.LastMousePos.x >= rect.x && MenuManager.LastMousePos.x <= rect.xMax)
        {
        MenuManager.AnalogInput = (MenuManager.LastMousePos.x-rect.x)/rect.width;
        }
        if(MenuManager.AnalogInput<0f || MenuManager.AnalogInput>1f)
        {
        MenuManager.AnalogInput = -1f;
        }
        }
        var hasText = HasTextSource();
        if(hasText || ((flags&MenuFlags.Focused) != 0 && (Background != null || (!hasText && (Flags&MenuFlags.AllowBackground) != 0))))
        {
        var savedSize = GuiManager.m_Font.FontSize;
        bool autoShrink = GuiManager.m_AutoShrinkText;
        CurrentState.Offset = ShaderTimeOffset;
        if(hasText)
        {
        GuiManager.m_MaxPixelPerLine = MaxLineWidth;
        // The label being edited is printed fully transparent, with its colour and position stored
        // in MenuManager for the edit display.
        if(this == MenuManager.EditLabel)
        {
        MenuManager.EditColor = GuiManager.m_Font.TextColor;
        MenuManager.EditOffset = position;
        GuiManager.m_Font.TextColor.a = 0f;
        }
        GuiManager.SetTextPos(position);
        GuiManager.Print(GetFormattedLabel(), (Flags&MenuFlags.Wrapped) != 0, true, ShrinkWidth);
        var textSize = GuiManager.m_TextZone.size;
        // Caret and item extents are published relative to the entry's starting position, not to
        // the screen.
        MenuManager.CaretXEntry.SetDouble(GuiManager.m_TextPos.x-origin.x);
        MenuManager.CaretYEntry.SetDouble(GuiManager.m_TextPos.y-origin.y);
        if(slot == null && Background == null && (Flags&MenuFlags.NoStats) == 0)
        {
        MenuManager.ItemXrEntry.SetDouble(position.x+textSize.x+GuiManager.m_Font.Padding.Right-origin.x);
        MenuManager.ItemYdEntry.SetDouble(position.y+textSize.y+GuiManager.m_Font.Padding.Top-origin.y);
        }
        // Without an image, the rect becomes the printed text's extent plus the font padding, so
        // the arrows and hit test below use the text box.
        if(image == null)
        {
        rect.x = GuiManager.m_LastPrintLx-GuiManager.m_Font.Padding.Left;
        rect.xMax = GuiManager.m_LastPrintRx+GuiManager.m_Font.Padding.Right;
        rect.y = position.y-GuiManager.m_Font.Padding.Bottom;
        rect.yMax = position.y+textSize.y+GuiManager.m_Font.Padding.Top;
        }
        }
        // Selection arrows are only measured and queued here, in the pending MenuManager selection
        // fields; the font is scaled by the menu's SymbolScale and restored afterwards.
        if((flags&MenuFlags.Focused) != 0)
        {
        if(hasText || (useSelectedImage == false || ((flags&MenuFlags.Inverted) != 0)))
        {
        if(RightSlot == null && (Flags&MenuFlags.Unshrinkable) == 0)
        {
        var savedBaseSize = GuiManager.m_Font.BaseSize;
        var left = rect.x;
        var top = rect.y;
        GuiManager.m_AutoShrinkText = false;
        var arrowArea = (image != null || hasText) ? rect.size : Bounds.size;
        var symbolScale = menu != null ? menu.SymbolScale : 1f;
        GuiManager.m_Font.FontSize = savedSize*symbolScale;
        GuiManager.m_Font.BaseSize *= symbolScale;
        string firstArrow;
        string secondArrow;
        if((Flags&MenuFlags.Vertical) != 0)
        {
        if((flags&MenuFlags.Inverted) != 0)
        {
        secondArrow = MenuManager.ArrowDown;
        firstArrow = MenuManager.ArrowUp;
        }
        else
        {
        firstArrow = MenuManager.ArrowDown;
        secondArrow = MenuManager.ArrowUp;
        }
        Vector2 firstSize, secondSize;
        GuiManager.MeasureWrappedText(out firstSize, firstArrow);
        var arrowHeight = firstSize.y;
        var startY = rect.y;
        GuiManager.m_Font.BackgroundColor = GuiManager.es_Color_Transparent;
        // The bounce runs between 0.1 and 0.5 of the arrow height, since the sine plus 1.5 lies
        // between 0.5 and 2.5; maxBounce is that upper bound, so the rect grows to cover the arrow
        // at its farthest point.
        var bounce = arrowHeight*0.2f*(Mathf.Sin((float)(GameUtils.GameTime*10d))+1.5f);
        var maxBounce = arrowHeight*0.2f*2.5f;
        rect.y = position.y-firstSize.y-maxBounce;
        MenuManager.PrimarySelection.Pos.y = position.y-bounce-firstSize.y;
        GuiManager.MeasureWrappedText(out secondSize, secondArrow);
        rect.yMax = startY+arrowArea.y+maxBounce+secondSize.y;
        MenuManager.PrimarySelection.Pos.x = position.x+arrowArea.x*0.5f-secondSize.x*0.5f*symbolScale;
        MenuManager.SecondarySelection.Pos.x = MenuManager.PrimarySelection.Pos.x;
        MenuManager.SecondarySelection.Pos.y = startY+bounce+arrowArea.y;
        }
        else
        {
        if((flags&MenuFlags.Inverted) != 0)
        {
        secondArrow = MenuManager.ArrowRight;
        firstArrow = MenuManager.ArrowLeft;
        }
        else
        {
        firstArrow = MenuManager.ArrowRight;
        secondArrow = MenuManager.ArrowLeft;
        }
        Vector2 arrowSize;
        GuiManager.MeasureWrappedText(out arrowSize, firstArrow);
        var arrowWidth = arrowSize.x;
        var startX = rect.x;
        GuiManager.m_Font.BackgroundColor = GuiManager.es_Color_Transparent;
        // Horizontal arrows bounce between 0.125 and 0.625 of the arrow width, and the rect
        // likewise grows by the maximum bounce plus each arrow's width.
        var bounce = arrowWidth*0.25f*(Mathf.Sin((float)GameUtils.GameTime*10f)+1.5f);
        var maxBounce = arrowWidth*0.25f*2.5f;
        rect.x = left-arrowSize.x-maxBounce;
        MenuManager.PrimarySelection.Pos.x = left-arrowSize.x-bounce;
        GuiManager.MeasureWrappedText(out arrowSize, secondArrow);
        rect.xMax = startX+arrowArea.x+maxBounce+arrowSize.x;
        MenuManager.PrimarySelection.Pos.y = top+arrowArea.y*0.5f-arrowSize.y*0.5f*symbolScale;
        MenuManager.SecondarySelection.Pos.x = startX+arrowArea.x+bounce;
        MenuManager.SecondarySelection.Pos.y = MenuManager.PrimarySelection.Pos.y;
        }
        MenuManager.SelectionArrowsPending = true;
        MenuManager.PrimarySelection.String = firstArrow;
        MenuManager.SecondarySelection.String = secondArrow;
        MenuManager.SelectionArrowFont = GuiManager.m_Font;
        MenuManager.SelectionArrowState.CopyFrom(GuiManager.m_Font);
        MenuManager.SelectionArrowGuiStyle = CurrentState.GuiStyle;
        GuiManager.m_Font.BaseSize = savedBaseSize;
        }
        }
        }
        GuiManager.m_AutoShrinkText = autoShrink;
        GuiManager.m_Font.FontSize = savedSize;
        }
        // Slider arrows are drawn as preview entries: Focused and Bordered are removed from the
        // passed flags and Preview is added.
        if((Flags&MenuFlags.HasSlots) != 0 && (flags&MenuFlags.Interactive) != 0)
        {
        var slotFlags = (flags&~(MenuFlags.Focused|MenuFlags.Bordered))|MenuFlags.Preview;
        var slotRect = default(Rect);
        if((Flags&MenuFlags.Vertical) != 0)
        {
        var upEntry = MenuManager.ArrowUpItem.Display;
        var downEntry = MenuManager.ArrowDownItem.Display;
        var upPos = new Vector2(rect.x+rect.width*0.5f, rect.y);
        var downPos = new Vector2(upPos.x, rect.yMax);
        var width = rect.width;
        // Vertical arrows take the rect's width and keep their aspect ratio; the rect grows upward
        // for the first arrow and downward for the second, so the hover test covers both.
        if((Flags&MenuFlags.HasLeftSlot) != 0)
        {
        upEntry.Bounds.height = width/upEntry.AspectRatio;
        upEntry.Bounds.width = width;
        rect.yMin -= upEntry.Bounds.height;
        }
        if((Flags&MenuFlags.HasRightSlot) != 0)
        {
        downEntry.Bounds.height = width/downEntry.AspectRatio;
        downEntry.Bounds.width = width;
        rect.height += downEntry.Bounds.height;
        }
        var inside = rect.Contains(MenuManager.LastMousePos);
        if((Flags&MenuFlags.HasLeftSlot) != 0)
        {
        upEntry.CurrentState.CopyFrom(upEntry.DefaultState);
        GuiManager.SetFont(upEntry.CurrentState);
        upEntry.Layout();
        slotRect = upEntry.Bounds;
        slotRect.position += upPos+upEntry.Offset;
        // The arrow is focused when the mouse is on it, or inside the grown rect and on its half;
        // with the mouse outside, it follows this entry's focus.
        if(slotRect.Contains(MenuManager.LastMousePos) || (inside && ((Flags&MenuFlags.HasRightSlot) == 0 || MenuManager.LastMousePos.y<rect.y+rect.height*0.5f)))
        {
        MenuManager.DecreaseArrowRect = slotRect;
        slotFlags |= MenuFlags.Focused;
        }
        else if(!inside && (flags&MenuFlags.Focused) != 0)
        {
        slotFlags |= MenuFlags.Focused;
        }
        // Direction is set to Role00 around the nested Draw, so the arrow entry skips
        // TrySelectNeighbour and does not compete for navigation.
        var savedDirection = Direction;
        Direction = MenuDirection.Role00;
        upEntry.Draw(menu, upPos, slotFlags);
        Direction = savedDirection;
        }
        if((Flags&MenuFlags.HasRightSlot) != 0)
        {
        downEntry.CurrentState.CopyFrom(downEntry.DefaultState);
        GuiManager.SetFont(downEntry.CurrentState);
        downEntry.Layout();
        slotRect = downEntry.Bounds;
        slotRect.position += downPos+downEntry.Offset;
        if(slotRect.Contains(MenuManager.LastMousePos) || (inside && ((Flags&MenuFlags.HasLeftSlot) == 0 || MenuManager.LastMousePos.y>rect.y+rect.height*0.5f)))
        {
        MenuManager.IncreaseArrowRect = slotRect;
        slotFlags |= MenuFlags.Focused;
        }
        else if(!inside && (flags&MenuFlags.Focused) != 0)
        {
        slotFlags |= MenuFlags.Focused;
        }
        else
        {
        slotFlags &= ~MenuFlags.Focused;
        }
        var savedDirection = Direction;
        Direction = MenuDirection.Role00;
        downEntry.Draw(menu, downPos, slotFlags);
        Direction = savedDirection;
        }
        }
        else
        {
        var leftEntry = MenuManager.ArrowLeftItem.Display;
        var rightEntry = MenuManager.ArrowRightItem.Display;
        var leftPos = new Vector2(rect.x, rect.y+rect.height*0.5f);
        var rightPos = new Vector2(rect.xMax, leftPos.y);
        var height = rect.height;
        // Horizontal arrows take the rect's height, so each width is that height times the arrow's
        // aspect ratio.
        if((Flags&MenuFlags.HasLeftSlot) != 0)
        {
        leftEntry.Bounds.height = height;
        leftEntry.Bounds.width = height*leftEntry.AspectRatio;
        rect.xMin -= leftEntry.Bounds.width;
        }
        if((Flags&MenuFlags.HasRightSlot) != 0)
        {
        rightEntry.Bounds.height = height;
        rightEntry.Bounds.width = height*rightEntry.AspectRatio;
        rect.width += rightEntry.Bounds.width;
        }
        var inside = rect.Contains(MenuManager.LastMousePos);
        if((Flags&MenuFlags.HasLeftSlot) != 0)
        {
        leftEntry.CurrentState.CopyFrom(leftEntry.DefaultState);
        GuiManager.SetFont(leftEntry.CurrentState);
        leftEntry.Layout();
        slotRect = leftEntry.Bounds;
        slotRect.position += leftPos+leftEntry.Offset;
        if(slotRect.Contains(MenuManager.LastMousePos) || (inside && ((Flags&MenuFlags.HasRightSlot) == 0 || MenuManager.LastMousePos.x<rect.x+rect.width*0.5f)))
        {
        MenuManager.DecreaseArrowRect = slotRect;
        slotFlags |= MenuFlags.Focused;
        }
        else if(!inside && (flags&MenuFlags.Focused) != 0)
        {
        slotFlags |= MenuFlags.Focused;
        }
        var savedDirection = Direction;
        Direction = MenuDirection.Role00;
        leftEntry.Draw(menu, leftPos, slotFlags);
        Direction = savedDirection;
        }
        if((Flags&MenuFlags.HasRightSlot) != 0)
        {
        rightEntry.CurrentState.CopyFrom(rightEntry.DefaultState);
        GuiManager.SetFont(rightEntry.CurrentState);
        rightEntry.Layout();
        slotRect = rightEntry.Bounds;
        slotRect.position += rightPos+rightEntry.Offset;
        if(slotRect.Contains(MenuManager.LastMousePos) || (inside && ((Flags&MenuFlags.HasLeftSlot) == 0 || MenuManager.LastMousePos.x>rect.x+rect.width*0.5f)))
        {
        MenuManager.IncreaseArrowRect = slotRect;
        slotFlags |= MenuFlags.Focused;
        }
        else if(!inside && (flags&MenuFlags.Focused) != 0)
        {
        slotFlags |= MenuFlags.Focused;
        }
        else
        {
        slotFlags &= ~MenuFlags.Focused;
        }
        var savedDirection = Direction;
        Direction = MenuDirection.Role00;
        rightEntry.Draw(menu, rightPos, slotFlags);
        Direction = savedDirection;
        }
        }
        }
        // Rotation is in radians and shrinks the rect by half of one minus the larger of |cos| and
        // |sin|. At 45 degrees that is about 0.146, so a 100-wide rect loses about 14.6 on each
        // side.
        if(Rotation != 0f)
        {
        var shrink = (1f-Mathf.Max(Mathf.Abs(Mathf.Cos(Rotation)), Mathf.Abs(Mathf.Sin(Rotation))))*0.5f;
        var inset = rect.width*shrink;
        rect.x += inset;
        rect.xMax -= inset;
        inset = rect.height*shrink;
        rect.y += inset;
        rect.yMax -= inset;
        }
        // Focused entries grow ParentBounds, the area that TrySelectNeighbour measures candidates
        // from; the first focused entry replaces it and sets HasParentBounds.
        if((flags&MenuFlags.Focused) != 0)
        {
        if(HasParentBounds)
        {
        GameUtils.EncapsulateRect(ref ParentBounds, ref rect);
        }
        else
        {
        ParentBounds = rect;
        HasParentBounds = true;
        }
        }
        else if(Direction != MenuDirection.Role00 && MenuManager.IsTopMenuRendered && (flags&MenuFlags.Interactive) != 0)
        {
        TrySelectNeighbour(rect);
        }
        result = HitTest(rect, flags);
        // savedAlpha stays -1 unless a fade changed the alphas, and a real alpha is never
        // negative.
        if(savedAlpha >= 0f)
        {
        DefaultState.TextColor.a = savedAlpha;
        GuiManager.m_Font.TextColor.a = savedFontAlpha;
        GuiManager.m_Font.BackgroundColor.a = savedOutlineAlpha;
        }
        // Puts back DefaultState styling and its layout after the selected style, a fade or a
        // model background changed them.
        if(restoreStyle)
        {
        CurrentState.CopyFrom(DefaultState);
        GuiManager.SetFont(CurrentState);
        Layout(null, false);
        }
        if(result == 0)
        {
        return slotResult;
        }
        return result;
    }

    /// <summary>
    /// The model is re-instantiated only when its name changes; the old object is destroyed and the
    /// new one is put on the Menu3D layer with light and reflection probes turned off.
    /// </summary>
    public void Draw3dModel(Vector2 position)
    {
        var modelName = ModelSource.StringValue();
        if(Object3d == null || (Object3d.name != modelName))
        {
        if(Object3d != null)
        {
        UnityEngine.Object.Destroy(Object3d.gameObject);
        }
        var model = GameSystem.InstantiateModel(modelName, GameSystem.ModelFolder.MenuFolder);
        Object3d = model.AddComponent<CMenuObject3d>();
        Object3d.name = modelName;
        GameUtils.SetLayerRecursive(Object3d.transform, LayerMask.NameToLayer("Menu3D"));
        GameUtils.SetProbeUsageRecursive(Object3d.transform, LightProbeUsage.Off, ReflectionProbeUsage.Off);
        }
        else
        {
        Object3d.SetVisible();
        }
        var camera = GameSystem.m_pCurrent.m_CameraMenu3D;
        if(GameSystem.m_VisibilityCameraMenu3D.SetVisible())
        {
        var modelObject = Object3d.gameObject;
        var size = GameUtils.GetRenderedSize(modelObject);
        var extent = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y));
        var margin = 1.25f;
        // The camera distance fits the larger rendered extent with a 1.25 margin: extent times
        // 0.625 over tan(half the field of view), using the degree-to-radian factor. For example
        // extent 2 and a 60-degree field of view give about 2.17.
        var distance = extent*margin*0.5f/Mathf.Tan(camera.fieldOfView*0.5f*0.017453292f);
        modelObject.transform.localPosition = camera.transform.localPosition+new Vector3(0f, 0f, distance);
        var viewport = Bounds;
        viewport.position = position;
        // The GUI rect becomes a pixel rect with y measured from the bottom of the screen, as
        // Camera.pixelRect expects, and its size is scaled by the same margin.
        viewport = GuiManager.ToPixelRect(viewport);
        viewport.y = Screen.height-viewport.yMax;
        viewport.position = viewport.center-viewport.size*margin*0.5f;
        viewport.size *= margin;
        viewport.position = viewport.center-viewport.size*0.5f;
        viewport.position -= new Vector2(0.5f, 0.5f);
        camera.pixelRect = viewport;
        // Clip planes lie 2 units either side of the model distance, with near never below 0.1.
        camera.nearClipPlane = Mathf.Max(0.1f, distance-2f);
        camera.farClipPlane = distance+2f;
        }
    }

    public string GetLabel()
    {
        // CachedText takes priority over the localized TextSource.
        return CachedText ?? TextSource.GetText(false);
    }

    /// <summary>
    /// The label is used as a format string with the two bound texts as {0} and {1}. The result
    /// stays in LabelCache[3] and is rebuilt only when one of the three parts differs from its
    /// cached value; parts from the first changed one onward are copied into the cache.
    /// </summary>
    public string GetFormattedLabel()
    {
        if(ValueBinding != null)
        {
        if(LabelCache == null)
        {
        LabelCache = new string[4];
        }
        LabelParts[0] = GetLabel();
        LabelParts[1] = GetBoundText(0);
        LabelParts[2] = GetBoundText(1);
        for(var i = 0; i<3; i ++)
        {
        if(LabelParts[i] != LabelCache[i])
        {
        for(var j = i; j<3; j ++)
        {
        LabelCache[j] = LabelParts[j];
        }
        LabelCache[3] = string.Format(LabelParts[0], LabelParts[1], LabelParts[2]);
        break;
        }
        }
        return LabelCache[3];
        }
        return GetLabel();
    }

    public bool HasTextSource()
    {
        return TextSource != null || CachedText != null;
    }

    public bool HasValueSource()
    {
        return ValueSource != null || AlternateText != null;
    }

    public string GetValueFormat()
    {
        // AlternateText takes priority over the localized ValueSource.
        return AlternateText ?? ValueSource.GetText(false);
    }

    /// <summary>
    /// Returns 0 when no top menu is rendered, the rect has no width, or the mouse is outside; -2
    /// when inside while the mouse is inactive; otherwise -1 for the left or top half and 1 for the
    /// other half. A connected object's m_MouseIn can stand in for a mouse that is outside the
    /// rect.
    /// </summary>
    public int HitTest(Rect rect, MenuFlags flags)
    {
        int result;

        var hit = 0;
        if(MenuManager.IsTopMenuRendered && rect.width>0f)
        {
        var inside = rect.Contains(MenuManager.LastMousePos);
        if(!inside)
        {
        var highlight = MenuItem.CurrentItem.GetConnectedObject(ItemSlot.Unset, true);
        if(highlight != null)
        {
        inside = highlight.m_MouseIn;
        }
        }
        if(inside)
        {
        LastHitRect = rect;
        if(!MenuManager.MouseActive)
        {
        hit = -2;
        // Help text is shown for value entries with HoverCallback, or interactive ones when the
        // mouse is active. HelpTextSet stops later entries in the pass from clearing it.
        if(HasValueSource() && MenuManager.HelpBoxItem != null && (flags&MenuFlags.Interactive) == 0 && (Flags&MenuFlags.HoverCallback) != 0)
        {
        MenuManager.HelpBoxItem.GetDisplayText(this, null);
        HelpTextSet = true;
        }
        }
        else
        {
        if(HasValueSource() && MenuManager.HelpBoxItem != null)
        {
        if((flags&MenuFlags.Interactive) != 0 || (Flags&MenuFlags.HoverCallback) != 0)
        {
        MenuManager.HelpBoxItem.GetDisplayText(this, null);
        HelpTextSet = true;
        }
        else if((flags&MenuFlags.Interactive) != 0 && MenuManager.HelpBoxItem != null && !HelpTextSet)
        {
        MenuManager.HelpBoxItem.ClearHover();
        }
        }
        else if((flags&MenuFlags.Interactive) != 0 && MenuManager.HelpBoxItem != null && !HelpTextSet)
        {
        MenuManager.HelpBoxItem.ClearHover();
        }
        if((Flags&MenuFlags.Vertical) != 0)
        {
        if(MenuManager.LastMousePos.y<(rect.y+rect.height*0.5f))
        {
        hit = -1;
        }
        else
        {
        hit = 1;
        }
        }
        else if(MenuManager.LastMousePos.x<(rect.x+rect.width*0.5f))
        {
        hit = -1;
        }
        else
        {
        hit = 1;
        }
        }
        }
        }

        result = hit;

        return result;
    }

    /// <summary>
    /// For an ImageGi slide, a step number derived from the slider value picks another item whose
    /// label ends in that two-digit number. The text is then taken, in order of priority, from a
    /// number formatted with FormatsValue, from two bound strings, from AlternateText, or else from
    /// ValueSource as the new TextSource with CachedText cleared.
    /// </summary>
    public string UpdateText(MenuEntry source, MenuItem item = null)
    {
        MenuManager.PendingItem = null;
        MenuEntry target=null;
        if(item != null && item.SlideKind == MenuItem.SlideType.ImageGi)
        {
        // Non-integer slides round the range ratio times the step count: min 0, max 10, value 5
        // and step setting 0 give 10 steps and step 5. In-range steps are kept unchanged, while
        // out-of-range ones end at -1.
        var value = (float)item.ActionList.GetDouble(-1);
        var ratio = (value-(float)item.ActionList.GetDouble(0))/((float)item.ActionList.GetDouble(1)-(float)item.ActionList.GetDouble(0));
        var steps = (float)item.ActionList.GetDouble(2);
        if(steps == 0f)
        {
        steps = Mathf.Abs((float)item.ActionList.GetDouble(1)-(float)item.ActionList.GetDouble(0));
        }
        float step;
        var isInteger = item.IsIntegerSlide();
        if(isInteger)
        {
        step = (int)((value-(float)item.ActionList.GetDouble(0))/Mathf.Abs((float)item.ActionList.GetDouble(2)));
        }
        else
        {
        step = Mathf.RoundToInt(steps*ratio);
        }
        if(step<0 || (!isInteger && step>steps))
        {
        step = 0;
        }
        else
        {
        step ++;
        }
        step --;
        if(step != 0 && MenuManager.FocusMenu != null)
        {
        // The step is added digit by digit to the label's last two characters, with a carry. For
        // example a label ending "07" with step 5 gives '7'+5 past '9', so the last character
        // becomes '2' and the tens character rises to '1', giving "12".
        KeyBuilder.Length = 0;
        KeyBuilder += item.Display.Label;
        var length = KeyBuilder.Length;
        KeyBuilder.m_Sb[length-1] += (char)((int)step%10);
        if(KeyBuilder.m_Sb[length-1]>'9')
        {
        KeyBuilder.m_Sb[length-1] -= (char)10;
        KeyBuilder.m_Sb[length-2] ++;
        }
        KeyBuilder.m_Sb[length-2] += (char)((int)step/10);
        if((item = MenuManager.FocusMenu.FindItem(KeyBuilder.ToString(), false, false)) != null)
        {
        target = item.Display;
        }
        }
        }
        var entry = target ?? source;
        if((entry.Flags&MenuFlags.FormatsValue) != 0)
        {
        CachedText = string.Format(entry.GetValueFormat(), entry.SecondaryBinding.GetDouble());
        return CachedText;
        }
        else if(entry.SecondaryBinding != null)
        {
        CachedText = string.Format(entry.GetValueFormat(), entry.SecondaryBinding.GetString(null), (entry.SecondaryBinding.Next != null ? ((ScriptNode)entry.SecondaryBinding.Next).GetString(null) : string.Empty));
        return CachedText;
        }
        else if(entry.AlternateText != null)
        {
        CachedText = entry.AlternateText;
        return CachedText;
        }
        CachedText = null;
        TextSource = entry.ValueSource;
        return TextSource.GetText(false);
    }

    /// <summary>
    /// Offset moves by the change in the bound position since the last call, so other offset
    /// adjustments such as Layout's anchor are kept. For example a binding moving from (10, 0) to
    /// (15, 0) adds (5, 0).
    /// </summary>
    public void UpdateBindings()
    {
        if(PositionBindings != null)
        {
        var position = new Vector2(PositionBindings[0].GetFloat(), PositionBindings[1].GetFloat());
        this.Offset += position-LastOffset;
        LastOffset = position;
        }
        if(SizeBindings != null)
        {
        Bounds.width = SizeBindings[0].GetFloat();
        Bounds.height = SizeBindings[1].GetFloat();
        if(DefaultState.AutoShrink)
        {
        // ShrinkWidth is the bound width minus left and right effect padding.
        ShrinkWidth = Bounds.width-(DefaultState.Padding.Left+DefaultState.Padding.Right);
        }
        }
    }

    public static float ScaleFactor;

    /// <summary>
    /// Set when an entry shows help text during hover and checked before the help box is cleared.
    /// </summary>
    public static bool HelpTextSet;

    /// <summary>
    /// Set by GetBoundText just before a binding is evaluated.
    /// </summary>
    public static MenuEntry ActiveEntry;

    public static Rect LastHitRect = new Rect();

    public LocalizedText TextSource;

    public LocalizedText ValueSource;

    /// <summary>
    /// When not null, it replaces TextSource for the label and counts as having text.
    /// </summary>
    public string CachedText;

    public string AlternateText;

    public float MaxLineWidth;

    public float ShrinkWidth;

    public float Rotation;

    public float AspectRatio;

    /// <summary>
    /// Draw position relative to the position passed to Draw, including the alignment anchor that
    /// Layout subtracts.
    /// </summary>
    public Vector2 Offset;

    /// <summary>
    /// Last bound position, used to apply only the change on the next UpdateBindings.
    /// </summary>
    public Vector2 LastOffset;

    /// <summary>
    /// After Layout, holds the aligned anchor minus the text padding rather than the plain measured
    /// size.
    /// </summary>
    public Vector2 ContentSize;

    public BigFontStyle CurrentState;

    public LoadedTextStyle SelectedFont;

    public Image DefaultBackground;

    public ScriptContext TimeSource;

    public ScriptNode ValueBinding;

    public ScriptNode SecondaryBinding;

    public ScriptNode[] PositionBindings;

    public ScriptNode[] SizeBindings;

    public float ShaderTimeOffset;

    public Slot LeftSlot;

    public Slot RightSlot;

    public Image Background;

    public Image HoverBackground;

    public Rect Bounds;

    public MenuFlags Flags;

    public CMenuObject3d Object3d;

    public FormulaEvaluator.Node ModelSource;

    public ObjectCache Loader;

    /// <summary>
    /// Three cached label parts followed by the formatted result at index 3.
    /// </summary>
    public string[] LabelCache;

    /// <summary>
    /// Shared by all entries: the navigation direction being evaluated; Role00 turns neighbour
    /// selection off.
    /// </summary>
    public static MenuDirection Direction;

    public static Rect SelectedBounds = new Rect();

    /// <summary>
    /// Union of focused rects in the current pass, with HasParentBounds telling whether it is set
    /// yet.
    /// </summary>
    public static Rect ParentBounds = new Rect();

    public static bool HasParentBounds;

    public static MenuEntry SelectedEntry;

    public static Vector2 SelectedPoint = new Vector2();

    public static float SelectedScore;

    public string Label = string.Empty;

    public TextStyle DefaultState = new TextStyle();

    /// <summary>
    /// Four unit axis vectors, indexed by Direction minus one in TrySelectNeighbour.
    /// </summary>
    public static Vector2[] DirectionVectors = new Vector2[]{new Vector2(0f, -1f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f)};

    public MenuEntry()
    {
    }

    /// <summary>
    /// Shared scratch parts for GetFormattedLabel, so they hold valid values only during that call.
    /// </summary>
    private static readonly string[] LabelParts = new string[3];

    /// <summary>
    /// Shared builder for the item key made in UpdateText.
    /// </summary>
    private static CStringBuilder KeyBuilder = new CStringBuilder();

    /// <summary>
    /// Companion entry drawn under this one; Size is set by Layout and Padding enlarges the drawn
    /// bounds on every side.
    /// </summary>
    public class Slot
    {
        public Slot()
        {
        }

        public MenuEntry Entry;

        public Vector2 Padding;

        public Vector2 Size;
    }

    [Flags]
    public enum MenuFlags
    {
        Selectable = 1,
        Inverted = 2,
        Bordered = 4,
        Disabled = 8,
        ForceStyle = 16,
        CustomStyle = 32,
        HasBackground = 64,
        AllowBackground = 128,
        Interactive = 256,
        Clickable = 512,
        Draggable = 1024,
        HoverCallback = 2048,
        RawText = 4096,
        FormatsValue = 8192,
        Animated = 16384,
        Unshrinkable = 32768,
        Vertical = 65536,
        HasModel = 131072,
        Wrapped = 262144,
        NoSubmenu = 524288,
        NoStats = 1048576,
        HasLeftSlot = 2097152,
        HasRightSlot = 4194304,
        HasSlots = HasLeftSlot | HasRightSlot,
        Preview = 16777216,
        NoHover = 33554432,
        Reserved = 67108864,
        LeftBlocked = 134217728,
        RightBlocked = 268435456,
        UpBlocked = 536870912,
        DownBlocked = 1073741824,
        Final = unchecked((int)0x80000000),
        /// <summary>
        /// Combines two bits, so a test for Focused with &amp; succeeds when either Selectable or
        /// Inverted is set.
        /// </summary>
        Focused = Selectable | Inverted,
        /// <summary>
        /// Any one of the four blocked flags counts as Directional.
        /// </summary>
        Directional = LeftBlocked | RightBlocked | UpBlocked | DownBlocked,
    }
}
