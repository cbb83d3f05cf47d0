/*
 * Evaluates text formulas either straight to a double or into a reusable tree of Node objects.
 * Both paths first pass the text through ParseParentheses, which replaces each parenthesized group
 * with its result. That result is a number when evaluating directly. When building a tree it is a
 * "{{n" placeholder naming entry n-1 of nodeStack, and known function calls also become
 * FunctionNode entries there. The flattened text is then split on operators in precedence order,
 * lowest first: EvaluateLevel folds the pieces into a number, while BuildLevel, BuildBinary and
 * BuildLeaf turn them into Node subtrees and fold all-number subtrees into constants. All state is
 * static and shared between calls: Variables and IniSettings are read during evaluation, and
 * currentExpression, buildingTree, lastResult and nodeStack are set while parsing.
 */
using System;

using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class FormulaEvaluator {
   /// <summary>
   /// Each index is a precedence level, lowest first, and it must match the Operator enum order
   /// because EvaluateLevel and BuildBinary cast the level to Operator. Each two-character operator
   /// sits at a lower level than any one-character operator it starts with. So "&gt;=" is split
   /// away before "&gt;", and "a&gt;=b" never reaches the "&gt;" level as the pieces "a" and "=b".
   /// </summary>
   private static string[] operators = {
      ":",
      "&&",
      "||",
      "^^",
      "!=",
      "==",
      ">=",
      "<=",
      ">",
      "<",
      "+",
      "-",
      "*",
      "/",
      "^"
   };
   /// <summary>
   /// Passed as the third argument of Language.GetText whenever a TextNode reads its text. Nothing
   /// in this class sets it.
   /// </summary>
   public static int Precision;
   /// <summary>
   /// A one-element separator array reused by every string.Split here. Each caller refills it just
   /// before splitting and splits before recursing, so deeper levels overwriting it don't disturb a
   /// split that is already done.
   /// </summary>
   private static readonly string[] splitBuffer = new string[1];
   /// <summary>
   /// Tree-mode storage. Each parsed group, function call and flattened text pushes its node here,
   /// and the "{{n" placeholder spliced into the text refers to entry n-1. Entries are never popped
   /// during a build, so earlier placeholder numbers stay valid. BuildTree clears the list after
   /// taking the last entry as the root.
   /// </summary>
   private static List<Node> nodeStack = new List<Node>();

   /// <summary>
   /// Sets the shared variable dictionary and settings file, then evaluates. When ini is null,
   /// GameUtils.IniConfig is used.
   /// </summary>
   public static double Evaluate(string expression, Dictionary<string, double> variables, IniFile ini = null) {
      // Stored statically so ParseValue, and any VariableNode built later, read this dictionary
      // until another call replaces it.
      Variables = variables;
      IniSettings = ini ?? GameUtils.IniConfig;
      // ini is passed on unresolved, but EvaluateExpression applies the same fallback, so
      // IniSettings ends up the same.
      return EvaluateExpression(expression, ini);
   }

   public static double EvaluateExpression(string expression, IniFile ini = null) {
      // An empty formula gives 0 without touching any shared state.
      if (expression.Length == 0) return 0.0;

      IniSettings = ini ?? GameUtils.IniConfig;

      // Fast paths come first: a plain number, then a numeric menu variable matched by exact name.
      // Only when both fail is the text parsed. Every path leaves its result in lastResult, which
      // is what gets returned.
      if (!MathUtils.TryParseDouble(expression, out lastResult)) {
         NumberVariable variable = CMenu.FindNumericVariable(expression, false);
         if (variable != null) {
            lastResult = variable.Number;
         } else {
            // Kept only so warnings can name the whole formula while its pieces are being parsed.
            currentExpression = expression;
            // In direct mode ParseParentheses ends by storing its value in lastResult, so its
            // string return isn't needed here.
            ParseParentheses(expression);
         }
      }

      return lastResult;
   }

   /// <summary>
   /// Flattens parenthesized groups from left to right, then handles the flat text. Each top-level
   /// group is replaced by its evaluated value in direct mode, or by a "{{n" node placeholder in
   /// tree mode. Nested groups are handled by recursing on the group's inner text. Example in
   /// direct mode: "2*(3+4)" becomes "2*7", which EvaluateLevel turns into 14.
   /// </summary>
   private static string ParseParentheses(string text) {
      int indStart;
      // Text starting with '@' is a literal for BuildLevel, so its parentheses are left as they
      // are.
      if ((indStart = text.IndexOf('(')) >= 0 && text[0] != '@') {
         int ind = 0;
         StringBuilder result = new StringBuilder();
         do {
            // Copies the text between the previous group and this '('. A function name at its end
            // is taken back out below.
            if (indStart - ind > 0) result.Append(text.Substring(ind, indStart - ind));
            ind = indStart + 1;
            
            int start = indStart + 1;
            // depth counts the '(' opened inside the group, so only a ')' met at depth 0 closes
            // it.
            int depth = 0;
            bool closed = false;
            // A '(' that ends the text leaves nothing to read.
            while (ind < text.Length) {
               char chr = text[ind++];
               if (chr == '(') {
                  depth++;
               } else if (chr == ')' && depth > 0) {
                  depth--;
               } else if (chr == ')') {
                  string funcName = string.Empty;

                  Int32 nameOfs = 0;
                  // The name starts at nameStartInd + nameOfs, based on the operator search
                  // GameUtils.LastIndexOfAny makes before the '('. A negative position is raised
                  // to 0.
                  Int32 origStartOfs = GameUtils.LastIndexOfAny(text, operators, start - 1, out nameOfs);
                  Int32 nameStartInd = Mathf.Max(0, origStartOfs);
                  // nameEnd is the name's length. If '(' is at index 5 and the name starts at 2,
                  // start is 6 and nameEnd is 6 - 1 - 2 = 3.
                  int nameEnd = start - 1 - (nameStartInd + nameOfs);

                  funcName = text.Substring(nameStartInd + nameOfs, nameEnd).Trim();
                  // The name was already copied into result together with the text before '('. It is
                  // removed again so the group's result stands in its place.
                  result.Length -= nameEnd;

                  // The text strictly between the parentheses. At this point ind is one past the
                  // closing ')'.
                  string innerString = text.Substring(start, ind - 1 - start);
                  if (funcName.Length > 0) {
                     // Functions exist only as nodes, so they are handled only while a tree is
                     // being built.
                     if (buildingTree) {
                        // Arguments are split on each ',' of the group's text outside nested
                        // parentheses, so an argument may itself be a call with several arguments.
                        List<string> argList = new List<string>();
                        int argStart = 0, argDepth = 0;
                        for (int k = 0; k < innerString.Length; k++) {
                           if (innerString[k] == '(') {
                              argDepth++;
                           } else if (innerString[k] == ')') {
                              argDepth--;
                           } else if (innerString[k] == ',' && argDepth == 0) {
                              argList.Add(innerString.Substring(argStart, k - argStart));
                              argStart = k + 1;
                           }
                        }
                        argList.Add(innerString.Substring(argStart));
                        string[] funcParameters = argList.ToArray();
                        FunctionNode funcToAdd = null;
                        switch (funcName.ToLowerInvariant()) {
                           case "min":
                              funcToAdd = new MinNode();
                              break;
                           case "max":
                              funcToAdd = new MaxNode();
                              break;
                           case "lerp":
                              funcToAdd = new LerpNode();
                              break;
                           case "clamp":
                              funcToAdd = new ClampNode();
                              break;
                           case "floor":
                              funcToAdd = new FloorNode();
                              break;
                           case "ceil":
                              funcToAdd = new CeilNode();
                              break;
                           case "round":
                              funcToAdd = new RoundNode();
                              break;
                           case "ifelse":
                              funcToAdd = new IfElseNode();
                              break;
                           case "stringcompare":
                              funcToAdd = new StringCompareNode();
                              break;
                        }
                        
                        if (funcToAdd != null) {
                           // A wrong argument count only logs a warning; the loop below still
                           // fills every slot.
                           if (funcParameters.Length != funcToAdd.Arguments.Length) {
                              Debug.LogWarningFormat("Not correct number of params for Function '{0}' (Got {1} ; Needed = {2})", funcName, funcParameters.Length, funcToAdd.Arguments.Length);
                           }
                        
                           // Missing arguments become constant 0 and extra ones are dropped. For
                           // example, "clamp(x)" gets 0 for both bounds.
                           for (int i = 0; i < funcToAdd.Arguments.Length; i++) {
                              if (i < funcParameters.Length) {
                                 // Each argument is parsed as a full formula. In tree mode that
                                 // ends by pushing the argument's root, so the top of nodeStack is
                                 // its node.
                                 ParseParentheses(funcParameters[i]);
                                 funcToAdd.Arguments[i] = nodeStack[nodeStack.Count - 1];
                              } else {
                                 funcToAdd.Arguments[i] = new ConstantNode(0.0);
                              }
                           }
                           nodeStack.Add(funcToAdd);
                           // The count after the push is the new node's 1-based index, which
                           // BuildLeaf turns back into nodeStack[n-1].
                           result.Append("{{" + nodeStack.Count);
                        } else {
                           Debug.LogWarningFormat("Unknown Function name '{0}' (from '{1}')", funcName, currentExpression);
                           // An unknown name splices in 0 so the surrounding formula still parses.
                           result.Append('0');    
                        }
                     } else {
                        Debug.LogWarningFormat("Functions aren't supported in this script (Name '{0}', from '{1}')", funcName, currentExpression);
                        result.Append('0');
                     }
                  } else {
                     // A plain group recurses on its inner text. It returns the group's number as
                     // text in direct mode, or its placeholder in tree mode.
                     result.Append(ParseParentheses(innerString));
                  }
                  
                  closed = true;
                  break;
               }
            }
            
            // An unclosed '(' treats the rest of the text as its group. For example, "2*(3+4"
            // gives "2*" plus the result of "3+4", which is "2*7".
            if (!closed && ind - start > 0) result.Append(ParseParentheses(text.Substring(start, ind - start)));
            // The search for the next group starts after this group's closing ')'.
            indStart = text.IndexOf('(', ind);
         } while (indStart >= 0);
         // Appends whatever follows the last group.
         if (text.Length - ind > 0) result.Append(text.Substring(ind, text.Length - ind));

         text = result + string.Empty;
      }
      
      if (buildingTree) {
         // The flat text's tree is pushed too, so callers, including the function-argument loop
         // above, find it on top of the stack.
         nodeStack.Add(BuildLevel(text));
         return "{{" + nodeStack.Count;
      }

      // Direct mode stores the value in lastResult, which EvaluateExpression returns. It also
      // returns the value as text so it can be spliced into the enclosing formula.
      lastResult = EvaluateLevel(text);
      return lastResult + string.Empty;
   }

   /// <summary>
   /// Splits on operators[level] and folds the pieces from right to left. Each piece is evaluated at the
   /// next, higher-precedence level. At the last level a piece is a leaf: a menu variable, "Rd"
   /// (random), a settings entry in '{' or a value.
   /// </summary>
   private static double EvaluateLevel(string text, int level = 0) {
      bool lastLevel = level == operators.Length - 1;
      // Only the operator's first character is tested, and a level is skipped when that character
      // is absent. Text with '<' but no "<=" still splits at the "<=" level into one piece, which
      // then goes on to the next level.
      if (!lastLevel && text.IndexOf(operators[level][0]) < 0) return EvaluateLevel(text, level + 1);

      splitBuffer[0] = operators[level];
      // StringSplitOptions.None keeps empty pieces, which carry the meaning of a leading or
      // doubled '-'.
      string[] pieces = text.Split(splitBuffer, StringSplitOptions.None);
      double ret = 0.0;
      
      for (int i = pieces.Length - 1; i >= 0; i--) {
         if (level == (int) Operator.Subtract && i > 0) {
            string testCheck = pieces[i - 1].Trim();
            // A negative group result spliced after "-" gives "5--3", whose empty middle piece
            // is the sign of the piece after it, so it is joined to that piece as "-3".
            if (testCheck.Length == 0 && i > 1) {
               // Trace for "5--3": the pieces are "5", "", "3", and i drops to 1 with that piece
               // becoming "-3". Since i is no longer the last index, ret is not seeded; it stays 0
               // and adds -3. The leftmost step then gives 5 - (-3) = 8.
               i--;
               pieces[i] = pieces[i] + "-" + pieces[i + 1];
            }
            // A piece ending in a higher-precedence operator means this '-' is a sign. For
            // example, "2*-3" splits into "2*" and "3", which are joined back into "2*-3" and
            // evaluated whole at the '*' level, giving -6.
            for (int j = level + 1; j < operators.Length; j++) {
               if (GameUtils.EndsWithAt(testCheck, operators[j])) {
                  i--;
                  pieces[i] = pieces[i] + "-" + pieces[i + 1];
                  break;
               }
            }
         }
         
         double pieceValue;
         string testValue = pieces[i].Trim();
         // An empty piece counts as 0, so a leading '-' as in "-3" gives 0 - 3.
         if (testValue.Length == 0) {
            pieceValue = 0.0;
         } else if (!lastLevel) {
            pieceValue = EvaluateLevel(testValue, level + 1);
         } else {
            NumberVariable variable = CMenu.FindNumericVariable(testValue, false);
            if (variable != null) {
               pieceValue = variable.Number;
            } else if (testValue == "Rd") {
               // A new number in the range 0 to 1 is drawn on every evaluation.
               pieceValue = UnityEngine.Random.value;
            } else if (testValue[0] == '{' && IniSettings != null) {
               // Text starting with '{' is passed whole, braces included, to GetDoubleByPath with
               // a default of 0.
               pieceValue = IniSettings.GetDoubleByPath(testValue, 0.0);
            } else {
               pieceValue = ParseValue(testValue);
            }
         }

         // The rightmost piece seeds the accumulator. Each piece to its left gives pieceValue, the left
         // operand.
         if (i == pieces.Length - 1) {
            ret = pieceValue;
            continue;
         }
         switch ((Operator) level) {
            // Comparisons also fold from right to left. So "1<2<3" is 1 < (2<3), which is 1 < 1,
            // giving 0.
            case Operator.Greater:
               ret = pieceValue > ret ? 1.0 : 0.0;
               break;
            case Operator.GreaterOrEqual:
               ret = pieceValue >= ret ? 1.0 : 0.0;
               break;
            case Operator.LessThan:
               ret = pieceValue < ret ? 1.0 : 0.0;
               break;
            case Operator.LessOrEqual:
               ret = pieceValue <= ret ? 1.0 : 0.0;
               break;
            case Operator.Sum:
               ret += pieceValue;
               break;
            case Operator.Subtract:
               // Every piece to the right of the first is summed, and the total is subtracted once
               // from the leftmost piece. For "10-2-3", ret is 3, then 5, then 10 - 5 = 5, which
               // matches left-to-right order.
               if (i > 0) {
                  ret += pieceValue;
               } else {
                  ret = pieceValue - ret;
               }
               break;
            case Operator.Multiply:
               ret *= pieceValue;
               break;
            case Operator.Divide:
               // Uses the same scheme with products. For "8/2/2", ret is 2, then 4, then 8 / 4 =
               // 2.
               if (i > 0) {
                  ret *= pieceValue;
               } else {
                  ret = pieceValue / ret;
               }
               break;
            case Operator.Power:
               // Folding from right to left makes '^' right-associative: "2^3^2" is 2^9 = 512.
               ret = System.Math.Pow(pieceValue, ret);
               break;
            case Operator.Add:
               // Operator.Add is the ':' level. Here it sums numbers, whereas BuildBinary makes a
               // ConcatNode for it.
               ret += pieceValue;
               break;
            case Operator.LogicalAnd:
               // Logical results are 1 or 0, and any nonzero value counts as true.
               ret = pieceValue != 0.0 && ret != 0.0 ? 1.0 : 0.0;
               break;
            case Operator.LogicalOr:
               ret = pieceValue != 0.0 || ret != 0.0 ? 1.0 : 0.0;
               break;
            case Operator.LogicalXor:
               ret = pieceValue == 0.0 ^ ret == 0.0 ? 1.0 : 0.0;
               break;
            case Operator.Equal:
               ret = pieceValue == ret ? 1.0 : 0.0;
               break;
            case Operator.NotEqual:
               ret = pieceValue != ret ? 1.0 : 0.0;
               break;
         }
      }

      return ret;
   }

   /// <summary>
   /// Text starting with neither a digit nor '-' is looked up in Variables when they are set. A
   /// missing name gives 0, and the warning is left out for names with the "TV_" prefix. Otherwise
   /// "0x" text is read as unsigned hex and anything else as a double. A failed parse gives 0.
   /// </summary>
   public static double ParseValue(string text) {
      char chr = text[0];
      // A leading digit or '-' always goes to number parsing. When Variables is null, names fall
      // through to number parsing as well and end in a warning and 0.
      if ((chr < '0' || chr > '9') && chr != '-' && Variables != null) {
         double d;
         if (!Variables.TryGetValue(text, out d)) {
            if (!GameUtils.StartsWithAt(text, "TV_", 0)) Debug.LogWarning("Eval: Couldn't find '" + text + "' in dictionary (from '" + currentExpression + "')");
            return 0.0;
         }
         
         return d;
      } else {
         // Only a lowercase "0x" prefix is treated as hex.
         if (text.Length > 1 && text[0] == '0' && text[1] == 'x') {
            uint hexValue;
            if (!GameUtils.TryParseHexUInt(text, out hexValue, true)) {
               Debug.LogWarning("Eval: '" + text + "' can't be parsed as Int (from '" + currentExpression + "')");
               return 0.0;
            }
            return hexValue;
         }
         double value;
         if (!MathUtils.TryParseDouble(text, out value)) {
            // When a menu has focus, the warning names that menu instead of the formula.
            if (MenuManager.FocusMenu != null) {
               Debug.LogWarningFormat("Warning: Variable '{0}' is not defined in Menu '{1}'\n", text, MenuManager.FocusMenu.MenuName);
            } else {
               Debug.LogWarning("Eval: '" + text + "' can't be parsed as Double (from '" + currentExpression + "')");
            }
            return 0.0;
         }
         return value;
      }
   }

   /// <summary>
   /// Returns a simple node straight away for null, empty text, a known menu variable or a plain
   /// number. Otherwise it runs ParseParentheses in tree mode and takes the last pushed node as the
   /// root.
   /// </summary>
   public static Node BuildTree(string expression, IniFile ini = null) {
      if (expression == null) return null;
      if (expression.Length == 0) return new StringNode(string.Empty);

      // Menu variables are matched on the lowercase text here, whereas EvaluateExpression passes
      // the text unchanged.
      string lower = expression.ToLowerInvariant();
      TextVariable entry = CMenu.FindDollarVariable(lower, true);
      if (entry != null) return new EntryNode(entry.Entry);

      NumberVariable numberVar = CMenu.FindNumericVariable(lower, true);
      if (numberVar != null) return new ConstantNode(numberVar.Number);
      // Text starting with '$' is never read as a number and goes on to parsing. lastResult only
      // receives the parsed number here.
      if (expression[0] != '$' && MathUtils.TryParseDouble(expression, out lastResult)) return new ConstantNode(lastResult);

      IniSettings = ini ?? GameUtils.IniConfig;
      // The flag must be set before parsing and cleared after it. ParseParentheses and its
      // recursive calls read it to decide between placeholders and values and whether functions
      // are allowed.
      buildingTree = true;
      currentExpression = expression;
      
      ParseParentheses(expression);
      buildingTree = false;
      if (nodeStack.Count == 0) {
         Debug.LogWarningFormat("EvalTree of '{0}' didn't work ?!", expression);
         return new ConstantNode(0.0);
      }

      Node ret = nodeStack[nodeStack.Count - 1];
      // Clearing leaves the list empty for the next build. The returned tree keeps its own
      // references to the nodes it uses.
      nodeStack.Clear();
      return ret;
   }

   private static Node BuildLevel(string text, int level = 0) {
      if (text[0] == '@') return new StringNode(text.Substring(1));
      // Keeps such text whole, so the ':' and '/' inside it are not taken as operators.
      if (GameUtils.StartsWithAt(text, "http", 0)) return new StringNode(text);

      splitBuffer[0] = operators[level];
      return BuildBinary(level, text.Split(splitBuffer, StringSplitOptions.None));
   }

   /// <summary>
   /// Builds a left-leaning chain for pieces[0..last]. The right side is the piece at last, and the
   /// left side is the recursive build of the pieces before it. When last is -1, it starts at the last
   /// piece.
   /// </summary>
   private static Node BuildBinary(int level, string[] pieces, int last = -1) {
      if (last == -1) last = pieces.Length - 1;

      // Only the higher-operator case is rejoined here. For example, "2*-3" becomes the single
      // piece "2*-3", built at the '*' level.
      if (level == (int) Operator.Subtract && last > 0) {
         string testCheck = pieces[last - 1].Trim();
         for (int j = level + 1; j < operators.Length; j++) {
            if (GameUtils.EndsWithAt(testCheck, operators[j])) {
               last--;
               pieces[last] = pieces[last] + "-" + pieces[last + 1];
               break;
            }
         }
      }

      string text = pieces[last].Trim();
      // An empty piece, such as the left side of a leading '-', becomes a plain Node. Its result
      // type is Number, so "-3" still folds into a constant.
      if (text.Length == 0) return new Node();
      // With one piece left, it is the leftmost operand, built at the next level or as a leaf.
      if (last == 0) return level == operators.Length - 1 ? BuildLeaf(text) : BuildLevel(text, level + 1);

      BinaryNode node;
      // The cast follows the operators order. The '+' level (Sum) has no case of its own and takes
      // the default AddNode, while the ':' level (Add) makes a ConcatNode.
      switch ((Operator) level) {
         case Operator.Greater:
            node = new GreaterNode();
            break;
         case Operator.GreaterOrEqual:
            node = new GreaterOrEqualNode();
            break;
         case Operator.LessThan:
            node = new LessThanNode();
            break;
         case Operator.LessOrEqual:
            node = new LessOrEqualNode();
            break;
         default:
            node = new AddNode();
            break;
         case Operator.Subtract:
            node = new SubtractNode();
            break;
         case Operator.Multiply:
            node = new MultiplyNode();
            break;
         case Operator.Divide:
            node = new DivideNode();
            break;
         case Operator.Power:
            node = new PowerNode();
            break;
         case Operator.Add:
            node = new ConcatNode();
            break;
         case Operator.LogicalAnd:
            node = new AndNode();
            break;
         case Operator.LogicalOr:
            node = new OrNode();
            break;
         case Operator.LogicalXor:
            node = new XorNode();
            break;
         case Operator.Equal:
            node = new EqualNode();
            break;
         case Operator.NotEqual:
            node = new NotEqualNode();
            break;
      }

      if (level < operators.Length - 1) {
         node.Right = BuildLevel(text, level + 1);
      } else {
         node.Right = BuildLeaf(text);
      }
      
      // Recursing on the pieces before last makes the chain left-associative. So "a-b-c" becomes
      // (a-b)-c, and "2^3^2" becomes (2^3)^2.
      node.Left = BuildBinary(level, pieces, last - 1);
      // When both sides report Number, the value is computed once now and stored as a constant.
      // For example, "1+2+3" folds to ConstantNode(3) and then to ConstantNode(6). Variable,
      // random, entry, text, function and unfolded binary nodes report other types, which stops
      // folding.
      if (node.Left.GetResultType() == ResultType.Number && node.Right.GetResultType() == ResultType.Number) return new ConstantNode(node.Value());

      return node;
   }

   /// <summary>
   /// Turns one operand's text into a node, trying these in order: a text menu variable, a numeric
   /// menu variable, "Rd", a node placeholder or settings path in braces, a number, a key of
   /// Variables, a quoted string, and finally the text itself as a string.
   /// </summary>
   private static Node BuildLeaf(string text) {
      string lower = text.ToLowerInvariant();
      TextVariable textVar = CMenu.FindDollarVariable(lower, true);
      Node result;
      if (textVar != null) {
         result = new EntryNode(textVar.Entry);
      } else {
         NumberVariable numberVar = CMenu.FindNumericVariable(lower, true);
         if (numberVar == null) {
            if (text == "Rd") {
               result = new RandomNode();
            } else {
               char chr = text[0];
               if (chr == '{') {
                  if (text.Length > 1 && text[1] == '{') {
                     // A "{{n" placeholder from ParseParentheses returns the stored subtree
                     // itself; for example, "{{2" gives nodeStack[1].
                     return nodeStack[int.Parse(text.Substring(2)) - 1];
                  } else {
                     string entryInfo;
                     // parts and entryInfo come from IniSettings, which BuildTree set. The checks
                     // below use them to choose the node kind.
                     string[] parts = IniSettings.SplitPathWithPrefix(text, out entryInfo);
                     // Several parts, or one part starting with '$', give an entry. A single plain
                     // part is a translation key. An empty one ("{}", or "{1" cut off by an operator) warns.
                     if (parts.Length >= 2 || parts.Length == 1 && GameUtils.CharAt(parts[0], 0) == '$') {
                        result = new EntryNode(parts, entryInfo);
                     } else if (parts[0].Length > 0) {
                        result = new TextNode(parts[0]);
                     } else {
                        Debug.LogWarning("No text within {} (from '" + currentExpression + "')");
                        result = new StringNode(string.Empty);
                     }
                  }
               } else if ((chr >= '0' && chr <= '9') || chr == '-') {
                  // Uses the same lowercase "0x" rule as ParseValue.
                  if (text.Length > 1 && text[0] == '0' && text[1] == 'x') {
                     uint hexValue;
                     if (!GameUtils.TryParseHexUInt(text, out hexValue, true)) {
                        Debug.LogWarning("Eval: '" + text + "' can't be parsed as Int (from '" + currentExpression + "')");
                        return new ConstantNode(0.0);
                     }

                     return new ConstantNode(hexValue);
                  } else {
                     double value;
                     if (!MathUtils.TryParseDouble(text, out value)) {
                        Debug.LogWarning("Eval: '" + text + "' can't be parsed as Double (from '" + currentExpression + "')");
                        return new ConstantNode(0.0);
                     }

                     return new ConstantNode(value);
                  }
               } else if (Variables != null && Variables.ContainsKey(text)) {
                  result = new VariableNode(text);
               } else if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"') {
                  result = new StringNode(text.Substring(1, text.Length - 2));
               } else {
                  result = new StringNode(text);
               }
            }
         } else {
            result = new ConstantNode(numberVar.Number);
         }
      }

      return result;
   }

   public static Dictionary<string, double> Variables;
   public static IniFile IniSettings;
   private static string currentExpression;
   private static bool buildingTree;
   private static double lastResult;

   /// <summary>
   /// Base class of every tree node. Value defaults to parsing StringValue, so a node that only
   /// produces text still yields a number when that text parses.
   /// </summary>
   public class Node {
      public virtual double Value() {
         double d;
         return MathUtils.TryParseDouble(this.StringValue(), out d) ? d : 0.0;
      }

      public float ValueAsFloat() {
         return (float)this.Value();
      }

      public virtual string StringValue() {
         return string.Empty;
      }

      public virtual bool IsText() {
         return false;
      }

      public virtual void Refresh() {}

      /// <summary>
      /// Sets the same shared statics as Evaluate, then evaluates. VariableNode and ParseValue read
      /// Variables during this call.
      /// </summary>
      public double EvaluateWith(Dictionary<string, double> variables, IniFile ini = null) {
         Variables = variables;
         IniSettings = ini ?? GameUtils.IniConfig;
         return this.Value();
      }

      /// <summary>
      /// Values beyond ±16777216 (2^24) can't all be held exactly by a float, so they are rounded
      /// as doubles instead. Large positive values go through uint so that values up to the uint
      /// range keep their bits. For example, 4294967295 becomes -1, which ToColor turns back into
      /// uint 4294967295.
      /// </summary>
      public int ToInt() {
         double value = this.Value();
         if (value > 1.6777216E7) {
            return (int)(uint)Math.Round(value);
         }
         return value < -1.6777216E7 ? (int)Math.Round(value) : Mathf.RoundToInt((float)value);
      }

      public int ToRoundedInt() {
         return Mathf.RoundToInt((float)this.Value());
      }

      public int ToRoundedIntWith(Dictionary<string, double> variables, IniFile ini = null) {
         return Mathf.RoundToInt((float)this.EvaluateWith(variables, ini));
      }

      public Color ToColor() {
         ColorNode colorNode = this as ColorNode;
         // A node that isn't a ColorNode is read as an integer and reinterpreted as uint for
         // CMenu.ColorFromUInt.
         return colorNode != null ? colorNode.Color : CMenu.ColorFromUInt((uint) this.ToInt());
      }

      /// <summary>
      /// Number marks a node that BuildBinary may fold into a constant.
      /// </summary>
      public virtual ResultType GetResultType() => ResultType.Number;

      public virtual bool ContainsVariable(string name) => false;

      public virtual void Invert() {}
   }
   public class ConstantNode : Node {
      public double Number;

      public ConstantNode(double number = 0.0) {
         this.Number = number;
      }

      public override string StringValue() => this.Number.ToString();

      public override double Value() => this.Number;

      /// <summary>
      /// Negates the stored number in place.
      /// </summary>
      public override void Invert() {
         this.Number = -this.Number;
      }
   }

   public class ColorNode : Node {
      public Color Color;

      public ColorNode(Color color) {
         this.Color = color;
      }

      public override string StringValue() => this.Color.ToString();
   }

   public class ObjectNode : Node {
      public object Payload;

      public ObjectNode(object payload) {
         this.Payload = payload;
      }

      public override string StringValue() {
         return this.Payload.ToString();
      }
   }

   public class StringNode : Node {
      public string Text;

      public StringNode(string text) {
         this.Text = text;
      }

      public override string StringValue() => this.Text;

      /// <summary>
      /// Text never has a numeric value, even if it looks like a number.
      /// </summary>
      public override double Value() => 0.0;

      /// <summary>
      /// Not a number, so a node over text is not folded into a constant.
      /// </summary>
      public override ResultType GetResultType() => ResultType.None;

      public override void Invert() {
         Debug.LogError("Can't Invert this value");
      }

      public override bool IsText() => true;
   }

   /// <summary>
   /// Reports ResultType.None. No subclass of this reports Number, so none is ever folded, and each
   /// one is read on every evaluation.
   /// </summary>
   public class EmptyNode : FormulaEvaluator.Node {
      public override FormulaEvaluator.ResultType GetResultType() {
         return FormulaEvaluator.ResultType.None;
      }
   }

   public class VariableNode : EmptyNode {
      public string VariableName;

      public VariableNode(string variableName) {
         this.VariableName = variableName;
      }

      public override double Value() {
         double d;
         // Looks up Variables at evaluation time, so the same tree gives new results after
         // EvaluateWith changes the dictionary.
         if (FormulaEvaluator.Variables != null && FormulaEvaluator.Variables.TryGetValue(this.VariableName, out d)) {
            return d;
         } else {
            if (!GameUtils.StartsWithAt(this.VariableName, "TV_", 0)) Debug.LogWarning("Eval: Couldn't find '" + this.VariableName + "' in dictionary");
            return 0.0;
         }
      }

      public override string StringValue() {
         double d;
         // Falls back to the name itself when no value is found.
         return FormulaEvaluator.Variables != null && FormulaEvaluator.Variables.TryGetValue(this.VariableName, out d) ? d.ToString() : this.VariableName;
      }

      public override bool ContainsVariable(string name) {
         return name == this.VariableName;
      }
   }

   /// <summary>
   /// Not folding matters here, because each Value call draws a new number.
   /// </summary>
   public class RandomNode : EmptyNode {
      public override double Value() {
         return UnityEngine.Random.value;
      }
   }

   public class EntryNode : EmptyNode {
      public ScriptContext Entry;

      public override ResultType GetResultType() {
         return ResultType.Entry;
      }

      /// <summary>
      /// parts and suffix come from the brace-path split in BuildLeaf.
      /// </summary>
      public EntryNode(string[] parts, string suffix = null) => this.Entry = new ScriptContext(parts, suffix, false);

      public EntryNode(IniFile.CEntry entry) => this.Entry = new ScriptContext(entry);

      public override double Value() {
         return Entry.GetDouble(-1);
      }

      public override string StringValue() {
         return Entry.GetString(-1);
      }

      public override void Invert() {
         Debug.LogError("Can't Invert this value");
      }

      /// <summary>
      /// Counts as text only when, after ResolveVariables, the entry reports that its value has not
      /// changed.
      /// </summary>
      public override bool IsText() {
         Entry.ResolveVariables();
         return !Entry.Entry.HasValueChanged();
      }

      /// <summary>
      /// Rebinds the entry through GameSystem.GetOrCreateEntry using its section key, its entry key
      /// and its current double value. An entry without a section is left as it is.
      /// </summary>
      public override void Refresh() {
         if (Entry.Entry.m_section != null) {
            Entry.Entry = GameSystem.GetOrCreateEntry(Entry.Entry.m_section.m_key, Entry.Entry.m_key, Entry.GetDouble(-1), true);
         }
      }
   }

   public class TextNode : EmptyNode {
      public string Key;

      public TextNode(string key) => this.Key = key;

      /// <summary>
      /// Parses the translated text with ParseValue. Text that isn't numeric may be looked up in
      /// Variables or give 0 with a warning.
      /// </summary>
      public override double Value() {
         return FormulaEvaluator.ParseValue(Language.GetText(this.Key, true, FormulaEvaluator.Precision));
      }

      public override string StringValue() {
         return Language.GetText(this.Key, true, FormulaEvaluator.Precision);
      }

      public override void Invert() {
         Debug.LogError("Can't Invert this value");
      }

      public override bool IsText() => true;
   }

   /// <summary>
   /// Reports Binary, so a binary child keeps its parent from folding. BuildBinary leaves a
   /// BinaryNode in place only when some operand below it isn't a number.
   /// </summary>
   public class BinaryNode : Node {
      public Node Left;
      public Node Right;

      public override FormulaEvaluator.ResultType GetResultType() {
         return FormulaEvaluator.ResultType.Binary;
      }

      public override bool ContainsVariable(string name) {
         return this.Left.ContainsVariable(name) || this.Right.ContainsVariable(name);
      }

      public override void Refresh() {
         this.Left.Refresh();
         this.Right.Refresh();
      }

      public override string StringValue() {
         return this.Value().ToString();
      }
   }

   public class AddNode : BinaryNode {
      public override double Value() {
         return this.Left.Value() + this.Right.Value();
      }
   }

   public class GreaterNode : BinaryNode {
      public override double Value() {
         return (this.Left.Value() > this.Right.Value() ? 1 : 0);
      }
   }

   public class GreaterOrEqualNode : BinaryNode {
      public override double Value() {
         return (this.Left.Value() >= this.Right.Value() ? 1 : 0);
      }
   }

   public class LessThanNode : BinaryNode {
      public override double Value() {
         return (this.Left.Value() < this.Right.Value() ? 1.0 : 0.0);
      }
   }

   public class LessOrEqualNode : BinaryNode {
      public override double Value() {
         return (this.Left.Value() <= this.Right.Value() ? 1.0 : 0.0);
      }
   }

   public class SubtractNode : BinaryNode {
      public override double Value() {
         return this.Left.Value() - this.Right.Value();
      }
   }

   public class MultiplyNode : BinaryNode {
      public override double Value() {
         return this.Left.Value() * this.Right.Value();
      }
   }

   public class DivideNode : BinaryNode {
      public override double Value() {
         return this.Left.Value() / this.Right.Value();
      }
   }

   public class PowerNode : BinaryNode {
      public override double Value() {
         double d = this.Left.Value();
         return System.Math.Pow(d, this.Right.Value());
      }
   }

   /// <summary>
   /// There is no Value override, so Value uses the base Node parse of the joined text.
   /// </summary>
   public class ConcatNode : BinaryNode {
      public override bool IsText() => true;

      public override string StringValue() {
         return this.Left.StringValue() + this.Right.StringValue();
      }
   }

   public class AndNode : BinaryNode {
      public override double Value() {
         // C# || stops early, so when Left is 0, Right is not evaluated.
         return this.Left.Value() == 0.0 || this.Right.Value() == 0.0 ? 0 : 1;
      }
   }

   public class OrNode : BinaryNode {
      public override double Value() {
         // && stops early, so a nonzero Left means Right is not evaluated.
         return this.Left.Value() == 0.0 && this.Right.Value() == 0.0 ? 0 : 1;
      }
   }

   public class XorNode : BinaryNode {
      public override double Value() {
         return (this.Left.Value() != 0.0) ^ (this.Right.Value() != 0.0) ? 1 : 0;
      }
   }

   public class EqualNode : BinaryNode {
      public override double Value() {
         // Uses exact double comparison; the result is 1 or 0.
         return this.Left.Value() != this.Right.Value() ? 0 : 1;
      }
   }

   public class NotEqualNode : BinaryNode {
      public override double Value() {
         return this.Left.Value() == this.Right.Value() ? 0 : 1;
      }
   }

   /// <summary>
   /// Arguments is sized by each subclass constructor and filled by ParseParentheses. Reporting
   /// Function keeps function nodes, and any parent above them, from folding.
   /// </summary>
   public class FunctionNode : Node {
      public Node[] Arguments;

      public void SetArgumentCount(int count) {
         this.Arguments = new Node[count];
      }

      public override ResultType GetResultType() {
         return ResultType.Function;
      }

      public override bool ContainsVariable(string name) {
         for (int i = 0; i < this.Arguments.Length; i++) {
            if (this.Arguments[i].ContainsVariable(name)) return true;
         }
         return false;
      }

      public override string StringValue() {
         return this.Value().ToString();
      }
   }

   public class MinNode : FunctionNode {
      public MinNode() {
         this.SetArgumentCount(2);
      }

      public override double Value() {
         double a = this.Arguments[0].Value();
         double b = this.Arguments[1].Value();
         return (a < b ? a : b);
      }
   }

   /// <summary>
   /// Derives from MinNode, reusing its two-argument setup, and overrides only Value.
   /// </summary>
   public class MaxNode : MinNode {
      public override double Value() {
         double a = this.Arguments[0].Value();
         double b = this.Arguments[1].Value();
         return (a > b ? a : b);
      }
   }

   public class LerpNode : FunctionNode {
      public LerpNode() {
         this.SetArgumentCount(3);
      }

      public override double Value() {
         double a = this.Arguments[0].Value();
         double b = this.Arguments[1].Value();
         double c = this.Arguments[2].Value();
         // The result is not clamped. For example, lerp(10, 20, 0.25) gives 10*0.75 + 20*0.25 =
         // 12.5, and a c outside 0 to 1 extrapolates.
         return a * (1.0 - c) + b * c;
      }
   }

   public class ClampNode : FunctionNode {
      public ClampNode() {
         this.SetArgumentCount(3);
      }

      public override double Value() {
         double a = this.Arguments[0].Value();
         double b = this.Arguments[1].Value();
         double c = this.Arguments[2].Value();
         // The lower bound is checked first, so when b > c the result is b; clamp(1, 4, 2) gives
         // 4.
         if (a < b) return b;
         return a > c ? c : a;
      }
   }

   public class FloorNode : FunctionNode {
      public FloorNode() {
         this.SetArgumentCount(1);
      }

      public override double Value() {
         // Computed through float, so large values lose precision before rounding.
         return Mathf.Floor(this.Arguments[0].ValueAsFloat());
      }
   }

   public class CeilNode : FunctionNode {
      public CeilNode() {
         this.SetArgumentCount(1);
      }

      public override double Value() {
         return Mathf.Ceil(this.Arguments[0].ValueAsFloat());
      }
   }

   public class RoundNode : FunctionNode {
      public RoundNode() {
         this.SetArgumentCount(1);
      }

      public override double Value() {
         // Mathf.Round sends halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4.
         return Mathf.Round(this.Arguments[0].ValueAsFloat());
      }
   }

   public class IfElseNode : FunctionNode {
      public IfElseNode() {
         this.SetArgumentCount(3);
      }

      public override bool IsText() => this.Arguments[1].IsText() || this.Arguments[2].IsText();

      public override double Value() {
         // Only the chosen branch is evaluated, and any nonzero condition picks the second
         // argument.
         return this.Arguments[0].Value() == 0.0 ? this.Arguments[2].Value() : this.Arguments[1].Value();
      }

      public override string StringValue() {
         return this.Arguments[0].Value() == 0.0 ? this.Arguments[2].StringValue() : this.Arguments[1].StringValue();
      }
   }

   public class StringCompareNode : FunctionNode {
      public StringCompareNode() {
         this.SetArgumentCount(2);
      }

      public override double Value() {
         string a = this.Arguments[0].StringValue();
         string b = this.Arguments[1].StringValue();
         // Ordinal comparison: the sign says which text sorts first, and 0 means equal. The raw
         // result is therefore nonzero, which counts as true, for different texts.
         return string.CompareOrdinal(a, b);
      }
   }

   /// <summary>
   /// The order must match the operators array because levels are cast to this enum. Add pairs with
   /// ":" and Sum pairs with "+".
   /// </summary>
   private enum Operator {
      Add,
      LogicalAnd,
      LogicalOr,
      LogicalXor,
      NotEqual,
      Equal,
      GreaterOrEqual,
      LessOrEqual,
      Greater,
      LessThan,
      Sum,
      Subtract,
      Multiply,
      Divide,
      Power
   }

   /// <summary>
   /// Number marks nodes that BuildBinary may fold. The other values serve only to stop folding
   /// within this class.
   /// </summary>
   public enum ResultType {
      Number,
      Entry,
      None,
      Binary,
      Function
   }
}
