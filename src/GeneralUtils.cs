/*
 * Builds one Unity mesh from a list of mesh parts, mirrors local bone rotations, and wraps
 * LiteNetLib for peer sessions and for reading and writing packets. CreateCombinedMesh either
 * passes the parts to Mesh.CombineMeshes or, when given materials, copies each vertex channel into
 * world space and groups triangles into one submesh per material. On the network side,
 * NetworkSession is the library's event listener. Incoming packets go into a 64-slot ring of
 * NetworkMessage objects and are handed to the virtual HandlePacket or HandleUnconnected of
 * NetworkBase. MessageWriter, started through WriterExtensions, fills a NetDataWriter and sends it
 * through the shared static Manager and ServerPeer. Initialize must run before Start, sending or
 * polling, because it creates Manager and the ring.
 */
using System;
using UnityEngine;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;

/// <summary>
/// Static helpers that merge the nodes of a NodeList, each expected to be a MeshPart, into one new
/// mesh.
/// </summary>
public class CombinedMeshBuilder
{
    /// <summary>
    /// Without materials, each part's own submesh index and world matrix go to Unity's
    /// CombineMeshes. With materials, only parts whose subMeshIndex is 0 are merged, and their
    /// triangles are regrouped by material. Either way the mesh returned is newly created on each
    /// call.
    /// </summary>
    public static Mesh CreateCombinedMesh(NodeList parts, string meshName = "Mesh", Material[] materials = null)
    {
        if (materials == null)
        {
            UnityEngine.Mesh combined = new UnityEngine.Mesh();
            // One CombineInstance slot per node in parts, filled by the walk below in list order.
            CombineInstance[] combine = new CombineInstance[parts.Count];
            uint indexCount = 0;
            int index = 0;
            var item = parts.Head as MeshPart;
            while (item != null)
            {
                // Summed only for the warning below; nothing is trimmed or changed when the total
                // is large.
                indexCount += item.mesh.GetIndexCount(item.subMeshIndex);
                combine[index].mesh = item.mesh;
                combine[index].subMeshIndex = item.subMeshIndex;
                combine[index].transform = item.WorldMatrix;
                item = item.Next as MeshPart;
                index++;
            }
            // 65536 is the number of distinct values a 16-bit index can hold, and 16-bit is the
            // default index format of a Unity mesh.
            if (indexCount >= 65536)
            {
                Debug.LogWarningFormat("Warning: Too many Indexes when combining to mesh {0} = {1}\n", meshName, indexCount);
            }
            // CombineMeshes applies each instance's transform, so the result is in world space; on
            // this path meshName only feeds the warning and the mesh gets no name.
            combined.CombineMeshes(combine);
            return combined;
        }

        // Reused for each part as the matrix passed to the normal and tangent copies.
        Matrix4x4 fast = Matrix4x4.zero;


        // This point is reached only when materials is non-null, so noMaterials is always false here.
        // Every channel below therefore takes only parts with subMeshIndex 0.
        bool noMaterials = materials == null;


        // Merge mesh
        int vertexTotal = 0;
        // This first pass only sizes the arrays: vertexTotal sums vertexCount over parts that have
        // a mesh and subMeshIndex 0. Example: parts of 4, 3 and 5 vertices, the last on submesh 1,
        // give 7.
        var node = parts.Head as MeshPart;

        while (node != null)
        {
            if (node.mesh != null && node.subMeshIndex == 0)
            {
                vertexTotal += node.mesh.vertexCount;
            }
            node = node.Next as MeshPart;
        }

        // All six channel arrays share this length and the same part order, so index v in one
        // array describes the same vertex in every other.
        Vector3[] vertices = new Vector3[vertexTotal];
        Vector3[] normals = new Vector3[vertexTotal];
        Vector4[] tangents = new Vector4[vertexTotal];
        Vector2[] uv = new Vector2[vertexTotal];
        Vector2[] uv2 = new Vector2[vertexTotal];
        Color[] colors = new Color[vertexTotal];
        int written = 0;
        node = parts.Head as MeshPart;
        while (node != null)
        {
            if (node.mesh != null && (node.subMeshIndex == 0 || noMaterials))
            {
                // Positions go through MultiplyPoint, so translation applies as well as rotation
                // and scale.
                ConcatArray(node.mesh.vertexCount, node.mesh.vertices, vertices, ref written, node.WorldMatrix);
            }
            node = node.Next as MeshPart;
        }
        // Confirms that this channel walk advanced written by the same vertex counts as the sizing
        // pass.
        CAssert.Check(written == vertexTotal);
        written = 0;
        node = parts.Head as MeshPart;
        while (node != null)
        {
            if ((bool)node.mesh && (node.subMeshIndex == 0 || noMaterials))
            {
                Matrix4x4 matrix = node.WorldMatrix;

                fast = matrix;

                // The inverse transpose keeps normals perpendicular under non-uniform scale.
                // Example: scale (2,1,1) turns tangent (1,1,0) into (2,1,0); normal (1,-1,0) times
                // the plain matrix gives (2,-1,0), which is not perpendicular, while the inverse
                // transpose gives (0.5,-1,0), which is.
                fast = fast.inverse.transpose;

                // The normal helper renormalizes after the multiply, since the inverse transpose
                // changes vector lengths.
                ConcatNormalArray(node.mesh.vertexCount, node.mesh.normals, normals, ref written, fast);
            }
            node = node.Next as MeshPart;
        }
        CAssert.Check(written == vertexTotal);
        written = 0;
        foreach (MeshPart part in parts)
        {
            if (part.mesh != null && (part.subMeshIndex == 0 || noMaterials))
            {
                Matrix4x4 matrix = part.WorldMatrix;
                // The Vector4 overload copies the tangent's w, its handedness sign, unchanged.
                fast = matrix;

                // Tangents lie in the surface: the plain matrix, not the normals' inverse transpose.
                ConcatArray(part.mesh.vertexCount, part.mesh.tangents, tangents, ref written, fast);
            }
        }
        CAssert.Check(written == vertexTotal);
        written = 0;
        foreach (MeshPart part in parts)
        {
            if (part.mesh != null && (part.subMeshIndex == 0 || noMaterials))
            {
                // UVs are copied as they are, since texture coordinates do not depend on where the
                // part is placed.
                ConcatArray(part.mesh.vertexCount, part.mesh.uv, uv, ref written);
            }
        }
        written = 0;
        node = parts.Head as MeshPart;
        while (node != null)
        {
            if (node.mesh != null && (node.subMeshIndex == 0 || noMaterials))
            {
                ConcatArray(node.mesh.vertexCount, node.mesh.uv2, uv2, ref written);
            }
            node = node.Next as MeshPart;
        }
        CAssert.Check(written == vertexTotal);
        written = 0;
        node = parts.Head as MeshPart;
        while (node != null)
        {
            if (node.mesh != null && (node.subMeshIndex == 0 || noMaterials))
            {
                ConcatArray(node.mesh.vertexCount, node.mesh.colors, colors, ref written);
            }
            node = node.Next as MeshPart;
        }
        CAssert.Check(written == vertexTotal);
        // Named "Combined." plus meshName, for example "Combined.Mesh" with the default. The
        // vertex channels are assigned before any triangles, because Unity checks triangle indices
        // against the vertex count when they are set.
        UnityEngine.Mesh mesh = new UnityEngine.Mesh
        {
            name = ("Combined." + meshName),
            vertices = vertices,
            normals = normals,
            colors = colors,
            uv = uv,
            uv2 = uv2,
            tangents = tangents
        };
        if (materials != null)
        {
            int subMesh = 0;
            // One submesh per entry of materials, in the same order, so materials[i] is the
            // material of submesh i in the result.
            mesh.subMeshCount = materials.Length;



            // for all materials	
            for (int i = 0; i < materials.Length; i++)
            {
                // Allocated between the two passes: pass 0 only counts, and pass 1 writes into an
                // array of exactly that size.
                int[] indices = null;
                UnityEngine.Material material = materials[i];

                // for first & second loop (1. count, 2. fill array)
                for (int k = 0; k < 2; k++)
                {
                    // length and offset restart on each pass, so pass 1 walks the same parts in
                    // the same order and reaches the same totals.
                    int length = 0;
                    int offset = 0;

                    node = parts.Head as MeshPart;
                    while (node != null)
                    {
                        // Same filter as the vertex gathering above: only parts with subMeshIndex
                        // 0 take part.
                        if (node.mesh != null && node.subMeshIndex == 0)
                        {
                            // A part without a material list adds no triangles to any submesh. Its
                            // warning is logged only on the counting pass, once per entry in
                            // materials.
                            if (node.Materials == null)
                            {
                                if (k == 0)
                                {
                                    Debug.LogWarningFormat("Mesh {0} doesn't have a material list ?!", node.mesh.name);
                                }
                            }
                            else
                            {
                                for (int subMeshIndex = 0; subMeshIndex < node.mesh.subMeshCount; subMeshIndex++)
                                {
                                    // Part.Materials is indexed by the part's own submesh number
                                    // and compared with Unity Object equality. Every part submesh
                                    // holding this very material joins submesh i, so several of
                                    // them merge into one.
                                    if (node.Materials[subMeshIndex] == material)
                                    {
                                        var tris = node.mesh.GetTriangles(subMeshIndex);

                                        var tlen = tris.Length;

                                        if (k == 0)
                                        {
                                            length += tlen;
                                        }
                                        else
                                        {
                                            var pair = node.mesh.GetTriangles(subMeshIndex);

                                            // Swapping the second and third index reverses the
                                            // triangle's winding, so its front face turns to the
                                            // other side. Example: (0,1,2) is written as (0,2,1),
                                            // each plus offset.
                                            if (node.FlipWinding)
                                            {
                                                for (var pi = 0; pi < pair.Length; pi += 3)
                                                {
                                                    indices[length++] = pair[pi] + offset;
                                                    indices[length++] = pair[pi + 2] + offset;
                                                    indices[length++] = pair[pi + 1] + offset;
                                                }
                                            }
                                            else
                                            {
                                                for (var pi = 0; pi < pair.Length; pi++)
                                                {
                                                    indices[length++] = pair[pi] + offset;
                                                }
                                            }
                                        }
                                    }
                                }
                                // offset moves past this part's vertices whether or not any of its
                                // submeshes matched. Later parts' indices are therefore shifted by
                                // the vertex counts of earlier parts that have a material list.
                                offset += node.mesh.vertexCount;
                            }
                        }
                        node = node.Next as MeshPart;
                    }
                    CAssert.Check(written == vertexTotal);
                    if (k == 0)
                    {
                        indices = new int[length];
                    }
                    else
                    {
                        // The fill pass must write exactly as many indices as the counting pass
                        // measured.
                        CAssert.Check(length == indices.Length);
                        // subMesh advances in step with i. Bounds are recalculated only for the
                        // last material, once every submesh has been set.
                        mesh.SetTriangles(indices, subMesh++, i == materials.Length - 1);
                    }
                }
            }
        }
        else
        {
            int total = 0;
            foreach (MeshPart part in parts)
            {
                if (part.mesh != null)
                {
                    total += part.mesh.GetTriangles(part.subMeshIndex).Length;
                }
            }
            var indices = new int[total];

            int offset = 0;
            int j = 0;
            foreach (MeshPart part in parts)
            {
                if (part.mesh != null)
                {
                    var triangles = part.mesh.GetTriangles(part.subMeshIndex);

                    if (part.FlipWinding)
                    {
                        for (var i = 0; i < triangles.Length; i += 3)
                        {
                            indices[i + j] = triangles[i] + offset;
                            indices[i + 1 + j] = triangles[i + 2] + offset;
                            indices[i + 2 + j] = triangles[i + 1] + offset;
                        }
                    }
                    else
                    {
                        for (var i = 0; i < triangles.Length; i++)
                        {
                            indices[i + j] = triangles[i] + offset;
                        }
                    }
                    j += triangles.Length;
                    offset += part.mesh.vertexCount;
                }
            }
            mesh.SetTriangles(indices, 0);
        }


        return mesh;
    }
    /// <summary>
    /// One input to CreateCombinedMesh: the mesh and submesh to take, the matrix that places it in
    /// world space, whether to reverse triangle winding, and the material per submesh, which is
    /// read only when a materials array is passed.
    /// </summary>
    public class MeshPart : ListNode
    {
        public UnityEngine.Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 WorldMatrix;
        public bool FlipWinding;
        public UnityEngine.Material[] Materials;

        public MeshPart()
        {

        }
        /// <summary>
        /// Copies field by field. mesh and Materials end up referring to the same objects as in
        /// other, while the matrix struct is copied by value.
        /// </summary>
        public MeshPart(MeshPart other)
        {
            this.mesh = other.mesh;
            this.subMeshIndex = other.subMeshIndex;
            this.WorldMatrix = other.WorldMatrix;
            this.FlipWinding = other.FlipWinding;
            this.Materials = other.Materials;
        }

    }

    /// <summary>
    /// Writes source into res starting at offset, but advances offset by count, the part's vertex
    /// count. An empty source therefore leaves that range at default values and later parts still
    /// line up. Example: offset 4 and count 3 fill res[4..6] and leave offset at 7.
    /// </summary>
    private static void ConcatArray(int count, Vector3[] source, Vector3[] res, ref int offset, Matrix4x4 matrix)
    {
        for (int i = 0; i < source.Length; i++)
        {
            res[i + offset] = matrix.MultiplyPoint(source[i]);
        }
        offset += count;
    }

    /// <summary>
    /// Steps the same way as ConcatArray. MultiplyVector ignores translation, and the result is
    /// renormalized because the inverse-transpose matrix changes lengths.
    /// </summary>
    private static void ConcatNormalArray(int count, Vector3[] source, Vector3[] res, ref int offset, Matrix4x4 matrix)
    {
        for (int i = 0; i < source.Length; i++)
        {
            res[i + offset] = matrix.MultiplyVector(source[i]).normalized;
        }
        offset += count;
    }

    /// <summary>
    /// Copies with no transform; used for both UV channels.
    /// </summary>
    private static void ConcatArray(int count, Vector2[] source, Vector2[] res, ref int offset)
    {
        for (int i = 0; i < source.Length; i++)
        {
            res[i + offset] = source[i];
        }
        offset += count;
    }
    /// <summary>
    /// Copies vertex colors; a part without colors leaves its range at default Color, all
    /// components zero.
    /// </summary>
    private static void ConcatArray(int count, Color[] source, Color[] res, ref int offset)
    {
        for (int i = 0; i < source.Length; i++)
        {
            res[i + offset] = source[i];
        }
        offset += count;
    }

    /// <summary>
    /// Transforms only the xyz direction and renormalizes it; w passes through, so handedness is
    /// kept.
    /// </summary>
    private static void ConcatArray(int count, Vector4[] source, Vector4[] res, ref int offset, Matrix4x4 matrix)
    {
        for (int i = 0; i < source.Length; i++)
        {
            Vector4 vector = source[i];
            Vector3 direction = new Vector3(vector.x, vector.y, vector.z);
            direction = matrix.MultiplyVector(direction).normalized;
            res[i + offset] = new Vector4(direction.x, direction.y, direction.z, vector.w);
        }
        offset += count;
    }
}

/// <summary>
/// Every frame, rewrites this transform's local rotation as its mirror or flip according to m_Axis,
/// and can exchange rotations with a partner transform. The context-menu methods apply a single
/// remap by hand.
/// </summary>
public class MirrorRotation : MonoBehaviour
{
    /// <summary>
    /// None leaves rotations unchanged; X, Y and Z reflect the rotation, and the Flip values add a
    /// 180-degree turn.
    /// </summary>
    public MirrorAxis m_Axis;
    /// <summary>
    /// Becomes the parent in Start; null keeps the current parent.
    /// </summary>
    public Transform m_NewParent;
    public Transform m_SwapWith;

    /// <summary>
    /// The rotation this component last wrote. Finding it again in LateUpdate means nothing has
    /// changed the transform since.
    /// </summary>
    private Quaternion m_LastRotation;
    /// <summary>
    /// The last incoming rotation before mirroring, used to redo the mirror when only the axis
    /// changes.
    /// </summary>
    private Quaternion m_CashedRotation;
    private MirrorAxis m_LastAxis;

    void Start()
    {
        if (m_NewParent != null)
        {
            // worldPositionStays false keeps the local position and rotation, so the pose stays
            // relative to the new parent.
            transform.SetParent(m_NewParent, false);
        }
    }

    /// <summary>
    /// Runs in LateUpdate so it sees the local rotation after animation has written it this frame.
    /// </summary>
    void LateUpdate()
    {
        Quaternion rot = transform.localRotation;

        // Nothing to do when the transform still holds last frame's output and the axis has not
        // changed.
        if (rot.Equals(m_LastRotation) && m_LastAxis == m_Axis)
        {
            return;
        }

        // The axis changed but the transform still holds this component's own mirrored output.
        // Remapping from the cached source avoids mirroring the old mirror again.
        if (m_LastAxis != m_Axis && rot.Equals(m_LastRotation))
        {
            rot = m_CashedRotation;
        }
        else
        {
            m_CashedRotation = rot;
        }

        // With a partner set, the two exchange mirrored rotations: this transform takes the
        // partner's current rotation, remapped, and the partner takes this one's source rotation,
        // remapped. The partner's value is read before it is overwritten.
        if (m_SwapWith != null)
        {
            rot = m_SwapWith.localRotation;

            m_SwapWith.localRotation = ReMap(m_CashedRotation);
        }

        rot = ReMap(rot);
        transform.localRotation = rot;
        // Stored for the comparison at the top of the next frame.
        m_LastRotation = rot;
        m_LastAxis = m_Axis;
    }

    /// <summary>
    /// Example for X: 90 degrees about Y, (0, 0.707, 0, 0.707), becomes (0, -0.707, 0, 0.707), a
    /// turn the other way, while a pure X rotation is unchanged. The Flip cases multiply on the
    /// left, so the 180-degree turn is about the parent's axis and applied after rot.
    /// </summary>
    Quaternion ReMap(Quaternion rot)
    {
        switch (m_Axis)
        {
            case MirrorAxis.X:
                return new Quaternion(rot.x, -rot.y, -rot.z, rot.w);
            case MirrorAxis.Y:
                return new Quaternion(-rot.x, rot.y, -rot.z, rot.w);
            case MirrorAxis.Z:
                return new Quaternion(-rot.x, -rot.y, rot.z, rot.w);
            case MirrorAxis.FlipX:
                return Quaternion.Euler(180, 0, 0) * rot;
            case MirrorAxis.FlipY:
                return Quaternion.Euler(0, 180, 0) * rot;
            case MirrorAxis.FlipZ:
                return Quaternion.Euler(0, 0, 180) * rot;
            default:
                break;
        }

        return rot;
    }

    /// <summary>
    /// Editor menu entries set m_Axis to the named axis and remap the current local rotation once.
    /// </summary>
    [ContextMenu("MirrorOnX")]
    [ManualOnly]
    public void MirrorOnX()
    {
        Mirror(MirrorAxis.X);
    }

    [ContextMenu("MirrorOnY")]
    [ManualOnly]
    public void MirrorOnY()
    {
        Mirror(MirrorAxis.Y);
    }

    [ContextMenu("MirrorOnZ")]
    [ManualOnly]
    public void MirrorOnZ()
    {
        Mirror(MirrorAxis.Z);
    }

    /// <summary>
    /// Remaps once with the axis already set, without changing it.
    /// </summary>
    [ContextMenu("Mirror With Current Axis")]
    [ManualOnly]
    public void MirrorOnCurrentAxis()
    {
        Mirror(m_Axis);
    }

    /// <summary>
    /// The new axis also becomes the one LateUpdate uses from then on.
    /// </summary>
    private void Mirror(MirrorAxis axis)
    {
        m_Axis = axis;
        transform.localRotation = ReMap(transform.localRotation);
    }

    [ContextMenu("Invert Local Rotation")]
    [ManualOnly]
    public void Invert()
    {
        // Negating only w gives (x, y, z, -w), the negated conjugate and so the inverse rotation.
        // Example: (0, 0.707, 0, 0.707), 90 degrees about Y, becomes -90 degrees about Y.
        Quaternion quat = transform.localRotation;
        quat.w *= -1;
        transform.localRotation = quat;
    }

    [ContextMenu("Fix woman's Bone_rocket")]
    [ManualOnly]
    public void FixBoneRocket()
    {
        // Permutes the local position so (x, y, z) becomes (-z, -x, y); for example, (1, 2, 3)
        // gives (-3, 1, 2).
        var p = transform.localPosition;
        transform.localPosition = new Vector3(-p.z, -p.x, p.y);

        var q = transform.localRotation;
        var q2 = Quaternion.AngleAxis(90f, Vector3.right);
        var q3 = Quaternion.AngleAxis(-90, Vector3.up);
        // Applies q first, then -90 degrees about Y, then 90 degrees about X, each in the parent's
        // frame because they multiply on the left.
        transform.localRotation = q2 * q3 * q;
    }

    public enum MirrorAxis
    {
        None = 0,
        X,
        Y,
        Z,
        FlipX,
        FlipY,
        FlipZ,
    }
}

/// <summary>
/// A received packet parked in one of NetworkSession's ring slots. Sender is set for connected
/// packets and Address for unconnected ones, and the read methods consume Reader in order.
/// </summary>
public class NetworkMessage : ListNode
{
    public object Sender;
    public string Address;
    public double ReceivedTime;
    public LiteNetLib.NetPacketReader Reader;

    public NetworkMessage()
    {
    }
    public NetworkMessage(object peer, LiteNetLib.NetPacketReader reader)
    {
        this.Sender = peer;
        this.Reader = reader;
    }
    /// <summary>
    /// Returns the reader to LiteNetLib's pool, which is needed because Initialize turns
    /// AutoRecycle off, then clears the fields. A null Reader is what marks the ring slot free for
    /// a later packet. Calling Free twice throws, since Reader is then null.
    /// </summary>
    public void Free()
    {
        this.Reader.Recycle();

        this.Sender = null;
        this.Reader = null;
        this.Address = null;
    }

    public bool HasReader()
    {
        return this.Reader != null;
    }
    /// <summary>
    /// 現在位置を取得
    /// </summary>
    /// <remarks>0格納めからスタートして読込済みのデータ数</remarks>
    public int GetPosition()
    {
        return this.Reader.Position;
    }

    /// <summary>
    /// 現在位置を変更
    /// </summary>
    /// <param name="_idx">0格納めからスタートして読込済みのデータ数</param>
    public void SetPosition(int _idx)
    {
        // Moves by the difference from the current position; for example, at position 6,
        // SetPosition(10) skips 4 bytes.
        this.Reader.SkipBytes(_idx - this.Reader.Position);
    }
    /// <summary>
    /// ぺいろあど読込可能サイズ
    /// </summary>
    public int GetAvailableBytes()
    {
        return this.Reader.AvailableBytes;
    }

    /// <summary>
    /// Each read advances the reader by the value's size and must match the order the sender wrote.
    /// PeekByte and PeekUShort read without advancing.
    /// </summary>
    public long ReadLong() { return this.Reader.GetLong(); }
    public int ReadInt() { return this.Reader.GetInt(); }
    public uint ReadUInt() { return this.Reader.GetUInt(); }
    public short ReadShort() { return this.Reader.GetShort(); }
    public ushort ReadUShort() { return this.Reader.GetUShort(); }
    public byte ReadByte() { return this.Reader.GetByte(); }
    public sbyte ReadSByte() { return this.Reader.GetSByte(); }
    public bool ReadBool() { return this.Reader.GetBool(); }
    public string ReadString() { return this.Reader.GetString(); }
    public byte PeekByte() { return this.Reader.PeekByte(); }
    public ushort PeekUShort() { return this.Reader.PeekUShort(); }
}

/// <summary>
/// Owns one NetDataWriter that is reused across messages: Start resets it, the Put methods append
/// to it, and the send methods hand it to LiteNetLib.
/// </summary>
public class MessageWriter
{
    public LiteNetLib.Utils.NetDataWriter Writer;

    public MessageWriter(int capacity = 0)
    {
        // A non-zero capacity preallocates that many bytes with auto-resize on; 0 uses the library
        // default.
        this.Writer = capacity == 0 ? new LiteNetLib.Utils.NetDataWriter() : new LiteNetLib.Utils.NetDataWriter(true, capacity);
    }

    /// <summary>
    /// Called at the start of every send; its body is empty.
    /// </summary>
    public static void Prepare()
    {
    }

    /// <summary>
    /// MaxPeers == 2 means a single counterpart: everything goes to ServerPeer and target is
    /// ignored. Otherwise a null target sends to all connected peers.
    /// </summary>
    public void Send(DeliveryMethod protocol, object target = null, bool updateAfter = false)
    {
        // When MaxPeers is 2 and there is no ServerPeer, nothing is sent and nothing is logged. A
        // non-null target must be a NetPeer, because the cast otherwise gives null and the call
        // throws.
        Prepare();
        if (NetworkBase.MaxPeers == 2)
        {
            if (NetworkSession.ServerPeer != null)
            {
                NetworkSession.ServerPeer.Send(this.Writer, protocol);
            }
        }
        else if (target == null)
        {
            NetworkSession.Manager.SendToAll(this.Writer, protocol);
        }
        else
        {
            (target as LiteNetLib.NetPeer).Send(this.Writer, protocol);
        }

        // TriggerUpdate asks LiteNetLib to send now rather than at the next tick of the 100 ms
        // UpdateTime set in Initialize.
        if (updateAfter)
            NetworkSession.Manager.TriggerUpdate();
    }

    /// <summary>
    /// Like Send on channel 0, but LiteNetLib reports delivery: entity comes back as userData in
    /// OnMessageDelivered, which passes it to OnDelivered. When MaxPeers is 2 but there is no
    /// ServerPeer, control falls to the target checks, and a null target then sends nothing and
    /// logs an error.
    /// </summary>
    public void SendWithDelivery(DeliveryMethod protocol, object entity, object target = null, bool updateAfter = false)
    {
        Prepare();
        if (NetworkBase.MaxPeers == 2 && NetworkSession.ServerPeer != null)
        {
            NetworkSession.ServerPeer.SendWithDeliveryEvent(this.Writer, 0, protocol, entity);
        }
        else if (target == null)
        {
            Debug.LogError("Not Implemented !");

        }
        else
        {
            (target as LiteNetLib.NetPeer).SendWithDeliveryEvent(this.Writer, 0, protocol, entity);
        }
        if (updateAfter)
            NetworkSession.Manager.TriggerUpdate();
    }

    /// <summary>
    /// Sends without a connection. "0:port" broadcasts on that port, for example "0:9050" to port
    /// 9050; anything else is parsed by ParseEndPoint. Returns false and logs a warning when
    /// parsing or sending fails.
    /// </summary>
    public bool SendToAddress(string endpoint, bool updateAfter = true)
    {
        Prepare();
        bool rtn = false;
        if (endpoint.StartsWith("0:"))
        {
            int port = GameUtils.ParseIntFast(endpoint, 2);
            rtn = NetworkSession.Manager.SendBroadcast(this.Writer, port);
        }
        else
        {
            IPEndPoint ep = NetworkBase.ParseEndPoint(endpoint);
            if (ep != null)
            {
                rtn = NetworkSession.Manager.SendUnconnectedMessage(this.Writer, ep);
            }
        }
        if (!rtn)
            Debug.LogWarningFormat("Warning: couldn't send message to '{0}'\n", endpoint);
        return rtn;
    }

    /// <summary>
    /// Must come before the Put calls of each new message, or they append after the previous
    /// message's bytes.
    /// </summary>
    public void Start()
    {
        this.Writer.Reset();
    }

    /// <summary>
    /// Each Put appends in call order, so the receiver reads with the matching NetworkMessage
    /// methods in the same order.
    /// </summary>
    public void PutBool(bool value) { this.Writer.Put(value); }
    public void PutSByte(sbyte value) { this.Writer.Put(value); }
    public void PutByte(byte value) { this.Writer.Put(value); }
    public void PutShort(short value) { this.Writer.Put(value); }
    public void PutUShort(ushort value) { this.Writer.Put(value); }
    public void PutInt(int value) { this.Writer.Put(value); }
    public void PutUInt(uint value) { this.Writer.Put(value); }
    public void PutLong(long value) { this.Writer.Put(value); }
    public void PutString(string value) { this.Writer.Put(value); }
}

/// <summary>
/// The LiteNetLib listener and logger. Its state is static, so one session exists per process,
/// while the instance receives the library's callbacks.
/// </summary>
public class NetworkSession : NetworkBase, LiteNetLib.INetEventListener, LiteNetLib.INetLogger
{
    public static LiteNetLib.NetManager Manager;
    /// <summary>
    /// The most recently connected peer; Send routes all traffic to it when MaxPeers is 2.
    /// </summary>
    public static LiteNetLib.NetPeer ServerPeer;
    /// <summary>
    /// ServerPeer's address at connect time; it is kept after disconnect for GetPeerAddress.
    /// </summary>
    public static string ServerAddress = string.Empty;
    /// <summary>
    /// Counts packets from both receive callbacks; each new value selects the next ring slot.
    /// </summary>
    static int ReceivedCount = 0;

    /// <summary>
    /// 64 reusable messages. A slot holds its packet until Free clears the Reader.
    /// </summary>
    static NetworkMessage[] MessageRing;
    public static void CloseSession()
    {
        if (IsRunning() == false)
            return;
        Manager.DisconnectAll();
        // The local disconnect events are queued: they are delivered before Stop, which would drop them.
        Manager.PollEvents();
        Manager.Stop();
    }

    public static string GetPeerAddress()
    {
        // With no connected peer, returns the last known address with a "0-" prefix.
        if (ServerPeer == null)
            return "0-" + ServerAddress;
        return ServerPeer.Address.ToString();
    }
    public void Initialize()
    {
        // Sends library logging to WriteNet.
        LiteNetLib.NetDebug.Logger = this;
        Manager = new LiteNetLib.NetManager(this, null);

        // Lets broadcasts, and unconnected messages such as those from SendToAddress, arrive in
        // OnNetworkReceiveUnconnected.
        Manager.BroadcastReceiveEnabled = true;
        Manager.UnconnectedMessagesEnabled = true;
        // Receive and delivery callbacks then run on the library's own thread instead of inside
        // PollEvents. That is why the ring index uses Interlocked and each slot is locked.
        Manager.UnsyncedReceiveEvent = Manager.UnsyncedDeliveryEvent = true;

        // Readers are not recycled when the receive callback returns, so a handler may keep a
        // message longer; NetworkMessage.Free does the recycling.
        Manager.AutoRecycle = false;

        // Values in milliseconds: the send loop runs every 100 ms, and a silent peer is dropped
        // after 12 s.
        Manager.UpdateTime = 100;
        Manager.DisconnectTimeout = 12000;

        MessageRing = ArrayExtensions.NewArray<NetworkMessage>(64, false);
    }

    public static void ResetNetwork()
    {
        // Drops the references without stopping anything. Afterwards IsRunning is false, and
        // Initialize must run again before Start.
        Manager = null;
        ServerPeer = null;
    }

    public static bool Start(int port, out int result)
    {
        // Starting again on the same port changes nothing. Any other port stops the running
        // manager first, dropping its connections. result is the port actually bound, so passing 0
        // lets the system choose and reports which port it chose.
        if (Manager.IsRunning)
        {
            if (Manager.LocalPort == port)
            {
                result = Manager.LocalPort;
                return true;
            }

            Manager.Stop();
        }

        bool ok = Manager.Start(port);
        result = Manager.LocalPort;
        return ok;
    }

    public static void PollNetwork()
    {
        // Still needed with unsynced receive: connection requests, connects, disconnects, errors
        // and latency updates are delivered here, on the calling thread.
        Manager.PollEvents();
    }
    /// <summary>
    /// Request send packets by Interval.
    /// </summary>
    public static void TriggerNetworkUpdate()
    {
        Manager.TriggerUpdate();
    }

    public static bool IsRunning()
    {
        if (Manager == null)
            return false;
        return Manager.IsRunning;
    }
    /// <summary>
    /// Ignores level: every library message is logged as a plain Log, with str used as the format.
    /// </summary>
    public void WriteNet(NetLogLevel level, string str, params object[] args)
    {
        Debug.LogFormat(str, args);
    }
    public static object Connect(string endpoint)
    {
        // Returns the outgoing NetPeer as object; the other side accepts only if ConnectionKey
        // matches its own.
        return Manager.Connect(NetworkBase.ParseEndPoint(endpoint), NetworkBase.ConnectionKey);
    }
    public static NetworkBase.ConnectionStatus GetConnectionStatus(object iface)
    {
        var peer = iface as LiteNetLib.NetPeer;
        // Anything that is not a peer, and any state other than Connected or Outgoing, reads as
        // Disconnected.
        if (peer == null)
            return NetworkBase.ConnectionStatus.Disconnected;
        switch (peer.ConnectionState)
        {
            case LiteNetLib.ConnectionState.Connected:
                return NetworkBase.ConnectionStatus.Connected;
            case LiteNetLib.ConnectionState.Outgoing:
                return NetworkBase.ConnectionStatus.Connecting;
            default:
                return NetworkBase.ConnectionStatus.Disconnected;
        }
    }
    public void OnPeerConnected(NetPeer peer)
    {
        UnityEngine.Debug.Log("[SERVER] We have new peer " + peer);
        // Set on every connection, incoming or outgoing, so with several peers it names the latest
        // one.
        ServerPeer = peer;
        OnPeerAdded(peer.ToString(), peer);

        ServerAddress = ServerPeer.Address.ToString();
    }
    public void OnConnectionRequest(ConnectionRequest request)
    {
        // Checks duplicates and the peer limit first; AcceptIfKey then accepts only a request
        // carrying the same ConnectionKey.
        if (CanAccept(request.RemoteEndPoint.ToString()))
        {
            request.AcceptIfKey(NetworkBase.ConnectionKey);
        }
    }
    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        UnityEngine.Debug.Log("[SERVER] peer disconnected " + peer + ", info: " + info.Reason);
        // Clears ServerPeer only when it is the peer that left; ServerAddress keeps its value.
        if (peer == ServerPeer)
            ServerPeer = null;
        OnPeerRemoved(peer.ToString(), peer);
    }

    public void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketErrorCode)
    {
        UnityEngine.Debug.Log("[SERVER] error " + socketErrorCode);
    }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
    {
    }
    public static bool GetStatistics(object obj, out long packetsSent, out long packetsLost)
    {
        // Returns true in every case; anything that is not a peer yields zeros and a warning.
        var peer = obj as LiteNetLib.NetPeer;
        if (peer != null)
        {
            packetsSent = peer.Statistics.PacketsSent;
            packetsLost = peer.Statistics.PacketLoss;
        }
        else
        {
            packetsSent = 0;
            packetsLost = 0;
            Debug.LogWarningFormat("Warning: '{0}' isn't a NetPeer !\n", obj);
        }
        return true;
    }
    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
    {
        // Interlocked gives each packet its own count across threads, so the first packet uses
        // slot 1. The lock serializes callbacks that reach the same slot.
        int n = System.Threading.Interlocked.Increment(ref ReceivedCount);
        var ptr = MessageRing[n % MessageRing.Length];
        lock (ptr)
        {
            // A slot whose Reader is still set holds a message not yet freed from 64 packets
            // earlier; the new packet is then recycled and dropped. If HandleUnconnected returns
            // false the message is freed at once, and returning true leaves the handler
            // responsible for calling Free.
            CAssert.Check(ptr.Reader == null, "Free Packet Overrun !");
            if (ptr.Reader == null)
            {
                ptr.Address = remoteEndPoint.ToString();
                ptr.Reader = reader;
                if (!HandleUnconnected(ptr))
                    ptr.Free();
            }
            else
                reader.Recycle();
        }
    }
    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        // Same slot protocol as the unconnected path, with Sender set instead of Address.
        int n = System.Threading.Interlocked.Increment(ref ReceivedCount);
        var ptr = MessageRing[n % MessageRing.Length];
        lock (ptr)
        {
            CAssert.Check(ptr.Reader == null, "Packet Overrun !");
            if (ptr.Reader == null)
            {
                ptr.Sender = peer;
                ptr.Reader = reader;
                if (!HandlePacket(ptr))
                    ptr.Free();
            }
            else
                reader.Recycle();
        }
    }
    public void OnMessageDelivered(NetPeer peer, object userData)
    {
        // userData is the entity given to SendWithDelivery.
        OnDelivered(peer, userData);
    }

    /// <summary>
    /// 未送信パケットを返す
    /// </summary>
    public static int GetPendingCount(object iface)
    {
        var peer = iface as LiteNetLib.NetPeer;
        // Reads a non-public LiteNetLib field by reflection on every call, so it depends on that
        // field's name and type in the library build in use; iface is expected to be a NetPeer.
        return (int)typeof(LiteNetLib.LiteNetPeer).GetField("_unreliablePendingCount", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(peer);
    }
}

/// <summary>
/// One parameter of a master-server query (WebHelper.Get, NetworkHost.AppendQueryParam): Name=value, the
/// value being Number or Text as Format says.
/// </summary>
public class QueryParameter
{
    public string Name;
    public int Number;
    public string Text;
    // Kind00 writes Number in hexadecimal, Kind01 in decimal, Kind02 writes Text escaped for a URL.
    public QueryValueFormat Format;

    public QueryParameter()
    {
    }
}

public class NetworkBase
{
    /// <summary>
    /// A Peers list entry holding one address string, which HasAddress compares exactly.
    /// </summary>
    public class AddressNode : ListNode
    {
        public string Address;
        public AddressNode(string aPoint)
        {
            Address = aPoint;
        }
    }

    /// <summary>
    /// Written as one byte by WriterExtensions.Start(SendOption), so these values form part of the
    /// message format.
    /// </summary>
    public enum SendOption
    {
        Default = 0,
        Reliable = 1,
        Sequenced = 2,
        Ordered = 3,
        Unreliable = 4,
        Unsequenced = 5,
    }

    public enum ConnectionStatus
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
    }

    /// <summary>
    /// Compared against MaxPeers by CanAccept; nothing in NetworkBase changes it.
    /// </summary>
    public static int ConnectionCount;

    /// <summary>
    /// Counts this end as well. CanAccept allows up to MaxPeers - 1 connections, so 2 means one
    /// remote peer, and MessageWriter treats 2 as the case with a single counterpart.
    /// </summary>
    public static int MaxPeers = 2;

    /// <summary>
    /// Sent by Connect and required by OnConnectionRequest, so both sides must use the same value.
    /// </summary>
    public static string ConnectionKey = "TE4";
    /// <summary>
    /// Sets which address family ParseEndPoint picks when a host name resolves to several
    /// addresses.
    /// </summary>
    public static bool PreferIPv6 = false;

    public static NodeList Peers = null;

    /// <summary>
    /// A linear walk with exact string comparison; a null Peers list counts as empty, and the walk
    /// stops at the first node that is not an AddressNode.
    /// </summary>
    public static bool HasAddress(string _hostPoint)
    {
        if (Peers == null)
            return false;
        AddressNode n = Peers.Head as AddressNode;
        while (n != null)
        {
            if (n.Address == _hostPoint)
                return true;
            n = n.Next as AddressNode;
        }
        return false;
    }

    /// <summary>
    /// Receives unconnected packets. Returning true means the override keeps pk and must call Free
    /// later; false lets the caller free it at once, as this base version does.
    /// </summary>
    public virtual bool HandleUnconnected(NetworkMessage pk)
    {
        Debug.LogError("Unimplemented !\n");
        return false;
    }


    public void SendTo(string address, SendOption option, int channel = 0, object target = null)
    {
        Debug.LogError("Unimplemented !\n");
    }

    /// <summary>
    /// _hostPoint includes the port, so the same IP on another port is not a duplicate. Example:
    /// with MaxPeers 2 and ConnectionCount 1, the request is refused since 1 &gt;= 1.
    /// </summary>
    public bool CanAccept(string _hostPoint)
    {
        if (HasAddress(_hostPoint))
            return false;

        if (ConnectionCount >= MaxPeers - 1)
            return false;
        return true;
    }
    /// <summary>
    /// Hooks that NetworkSession calls on connect, disconnect and delivery; they are empty here.
    /// </summary>
    public virtual void OnPeerAdded(string _hostPoint, object _user)
    {
    }
    public virtual void OnPeerRemoved(string _hostPoint, object _user)
    {
    }
    public virtual void OnDelivered(object _peer, object _userData)
    {
    }
    /// <summary>
    /// Same ownership rule as HandleUnconnected, for packets from connected peers.
    /// </summary>
    public virtual bool HandlePacket(NetworkMessage pk)
    {
        Debug.LogError("Unimplemented !\n");
        return false;
    }

    public static IPEndPoint ParseEndPoint(string endPoint)
    {
        // The colon count decides the form: none is invalid, one means IPv4 or a host name, and
        // more means IPv6, for example "::1:9050". The port always follows the last colon.
        int sp = GameUtils.CountChar(endPoint, ':', 0, -1);
        if (sp < 1)
        {
            UnityEngine.Debug.LogWarningFormat("Invalid endpoint format : {0}\n", endPoint);
            return null;
        }

        IPAddress address;
        int colon = endPoint.LastIndexOf(':');

        string addressPart = endPoint.Substring(0, colon);
        int port = GameUtils.ParseIntFast(endPoint.Substring(colon + 1), 0);

        if (sp > 1) // ipv6
        {
            if (IPAddress.TryParse(addressPart, out address) == false)
            {
                UnityEngine.Debug.LogWarningFormat("Invalid ipv6-adress : {0} (joined to '{1}'\n", endPoint, addressPart);
                return null;
            }
        }
        else
        {
            if (addressPart == "0")
                return new IPEndPoint(IPAddress.Any, port);

            if (IPAddress.TryParse(addressPart, out address) == false)
            {
                try
                {
                    // Host names resolve through DNS, which blocks the calling thread; exceptions
                    // are logged and fall through to the null return.
                    IPAddress[] adrs = System.Net.Dns.GetHostAddresses(addressPart);
                    for (int i = 0; i < adrs.Length; ++i)
                    {
                        // Parsed as (is IPv6) XOR (PreferIPv6 == false). With PreferIPv6 false it
                        // takes the first IPv4 address, and with true the first IPv6 one; when
                        // none matches, the first address of any family is used.
                        if (adrs[i].AddressFamily == AddressFamily.InterNetworkV6 ^ PreferIPv6 == false)
                            return new IPEndPoint(adrs[i], port);
                    }
                    if (adrs.Length > 0)
                        return new IPEndPoint(adrs[0], port);
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogWarningFormat("Warning: CreateIPEndPoint Exception => {0}\n", e);
                }
                UnityEngine.Debug.LogWarningFormat("Invalid ipv4-adress : {0}\n", addressPart);
                return null;
            }
        }

        return new IPEndPoint(address, port);
    }
}

/// <summary>
/// Each overload begins a message by resetting the writer and then writing a header, so the Put
/// calls that follow form the body.
/// </summary>
public static class WriterExtensions
{
    // HEADER
    public static void Start(this MessageWriter writer, NetworkHost.MessageType type, int _pid = -1)
    {
        writer.Start();
        // A two-byte header that PacketHeader packs from the message type and _pid, which defaults
        // to -1.
        writer.PutUShort(NetworkHost.PacketHeader.ToUShort(new NetworkHost.PacketHeader(type, _pid)));
    }
    public static void Start(this MessageWriter writer, NetworkBase.SendOption protocol)
    {
        writer.Start();
        // A one-byte header carrying the SendOption value.
        writer.PutByte((byte)protocol);
    }
}
