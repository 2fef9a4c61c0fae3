/*
 * Encodes per-face texture layout records of 7 bytes each for 7 faces, reading game objects purely
 * by reflection on member names. Write fills a record from the atlas tile size and, for local UVs,
 * the axes returned by the shape's convertRotationUVDirs. WriteAtlas fills a record with axes
 * found by rotating fixed face directions with a quaternion, and also stores that face's UV
 * rectangle as four floats in a separate buffer. Invalid input or any reflection error yields
 * false instead of an exception.
 */
using System;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class PoiTextureLayoutReader
    {
        /// <summary>
        /// Record layout: a mode byte, four size bytes, then the u axis and v axis as signed bytes.
        /// </summary>
        internal const int BytesPerFace = 7;
        internal const int EncodedLength = BytesPerFace * 7;
        /// <summary>
        /// Rect buffer holds 16 bytes per face (four little-endian floats) for 7 faces.
        /// </summary>
        internal const int RectEncodedLength = 16 * 7;
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The uv width and height are truncated to int and raised to at least 1, so a fractional
        /// width such as 0.25 becomes 1. They are passed as Encode's first size pair and
        /// blockW/blockH as its second. Global mode skips the axis lookup and passes 0 for both
        /// axes.
        /// </summary>
        internal static bool Write(byte[] output, int targetFace, object shape, object block, object atlasMapping, int sourceFace, int rotation)
        {
            if (output.Length != EncodedLength || targetFace < 0 || targetFace >= BytesPerFace)
                return false;
            try
            {
                object uv = Read(atlasMapping, "uv");
                if (uv == null)
                    return false;
                int textureWidth = Math.Max(1, (int)Convert.ToSingle(Read(uv, "width")));
                int textureHeight = Math.Max(1, (int)Convert.ToSingle(Read(uv, "height")));
                int tileWidth = Convert.ToInt32(Read(atlasMapping, "blockW"));
                int tileHeight = Convert.ToInt32(Read(atlasMapping, "blockH"));
                bool global = Convert.ToBoolean(Read(atlasMapping, "bGlobalUV"));
                var getUvMode = block.GetType().GetMethod(
                    "GetUVMode",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new[] { typeof(int), typeof(int) },
                    null);
                if (getUvMode == null) return false;
                // GetUVMode is called with (sourceFace, 0). A string result of "Global" or "Local"
                // overrides the atlas bGlobalUV flag; any other result keeps the flag.
                string mode = getUvMode.Invoke(
                    block, new object[] { sourceFace, 0 })?.ToString() ?? "";
                if (mode == "Global") global = true;
                else if (mode == "Local") global = false;
                int uAxis = 0, vAxis = 0;
                if (!global)
                {
                    var convert = shape.GetType().GetMethod(
                        "convertRotationUVDirs",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var parameters = convert?.GetParameters();
                    // Requires a four-parameter convertRotationUVDirs whose first parameter is an
                    // enum, which receives the face number.
                    if (convert == null
                            || parameters == null
                            || parameters.Length != 4
                            || !parameters[0].ParameterType.IsEnum)
                        return false;
                    // The last two entries start as null; after Invoke they hold the u and v
                    // direction vectors, which Axis reads back from this array.
                    object[] arguments = {
                        Enum.ToObject(parameters[0].ParameterType, sourceFace),
                        rotation, null, null
                    };
                    convert.Invoke(shape, arguments);
                    uAxis = Axis(arguments[2]);
                    vAxis = Axis(arguments[3]);
                    // Both directions must be single, distinct unit axes. For example, u = +x with
                    // v = -x gives 1 and -1 and is rejected.
                    if (uAxis == 0 || vAxis == 0 || Math.Abs(uAxis) == Math.Abs(vAxis))
                        return false;
                }
                return Encode(output, targetFace, global, textureWidth,
                    textureHeight, tileWidth, tileHeight, uAxis, vAxis);
            }
            catch { return false; }
        }

        /// <summary>
        /// Sizes must be between 1 and 255. In local mode the axes must be nonzero, at most 3 in
        /// magnitude and on different axes. Axes are stored as signed bytes, so -2 is written as
        /// 254.
        /// </summary>
        internal static bool Encode(byte[] output, int face, bool global,
                int tileW, int tileH, int blockW, int blockH,
                int uAxis, int vAxis)
        {
            if (output.Length != EncodedLength || face < 0 || face >= 7) return false;
            if (tileW < 1 || tileH < 1 || blockW < 1 || blockH < 1
                    || tileW > 255 || tileH > 255 || blockW > 255 || blockH > 255
                    || (!global && (uAxis == 0 || vAxis == 0
                        || Math.Abs(uAxis) > 3 || Math.Abs(vAxis) > 3
                        || Math.Abs(uAxis) == Math.Abs(vAxis))))
                return false;
            int start = face * BytesPerFace;
            // Mode 2 marks global UVs and 1 marks local ones; WriteAtlas uses 4 and 3.
            output[start] = (byte)(global ? 2 : 1);
            output[start + 1] = (byte)tileW;
            output[start + 2] = (byte)tileH;
            output[start + 3] = (byte)blockW;
            output[start + 4] = (byte)blockH;
            output[start + 5] = (byte)(sbyte)uAxis;
            output[start + 6] = (byte)(sbyte)vAxis;
            return true;
        }

        /// <summary>
        /// Both buffers must have their exact lengths and both faces must be 0–6. The mode byte is
        /// 4 for global and 3 for local, bytes 1 and 2 are set to 1, and the tile counts follow.
        /// Axes come from the rotated unitX and unitY vectors, and the rectangle x, y, width,
        /// height goes into the face's 16-byte rect slot.
        /// </summary>
        internal static bool WriteAtlas(byte[] output, byte[] rects,
                int targetFace, object shape, object block,
                object atlasMapping, int sourceFace, int rotation,
                bool transparentOverride, object nativeRotation)
        {
            if (output.Length != EncodedLength || rects.Length != RectEncodedLength
                    || targetFace < 0 || targetFace >= 7
                    || sourceFace < 0 || sourceFace >= 7)
                return false;
            try
            {
                object uv = Read(atlasMapping, "uv");
                if (uv == null) return false;
                float x = Convert.ToSingle(Read(uv, "x"));
                float y = Convert.ToSingle(Read(uv, "y"));
                float width = Convert.ToSingle(Read(uv, "width"));
                float height = Convert.ToSingle(Read(uv, "height"));
                int tileWidth = Convert.ToInt32(Read(atlasMapping, "blockW"));
                int tileHeight = Convert.ToInt32(Read(atlasMapping, "blockH"));
                // The rectangle must be finite and lie in 0..1 with a small tolerance, including
                // the span of all tiles. Example: x = 0.5 and width = 0.25 pass with tileWidth 2
                // (reaching 1.0) but fail with tileWidth 3 (reaching 1.25).
                if (!Finite(x) || !Finite(y) || !Finite(width) || !Finite(height)
                        || x < 0 || y < 0 || width <= 0 || height <= 0
                        || x + width > 1.00001f || y + height > 1.00001f
                        || tileWidth < 1 || tileHeight < 1
                        || tileWidth > 255 || tileHeight > 255
                        || x + width * tileWidth > 1.00001f
                        || y + height * tileHeight > 1.00001f) return false;
                var getUvMode = block.GetType().GetMethod(
                    "GetUVMode",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new[] { typeof(int), typeof(int) },
                    null);
                if (getUvMode == null) return false;
                bool global = Convert.ToBoolean(Read(atlasMapping, "bGlobalUV"));
                string mode = getUvMode.Invoke(
                    block, new object[] { sourceFace, 0 })?.ToString() ?? "";
                // Same override as Write, with the checks in the other order; the outcome is
                // identical.
                if (mode == "Local") global = false;
                else if (mode == "Global") global = true;
                // With transparentOverride the axis selection uses face 2's rules, while the
                // record is still written at targetFace.
                int effectiveFace = transparentOverride ? 2 : targetFace;
                float[] unitX;
                // Fixed unitX direction per source face; unitY is +z for faces 0 and 1 and +y for
                // all others.
                switch (sourceFace)
                {
                    case 0: case 4: unitX = new float[] { 1, 0, 0 }; break;
                    case 1: case 2: case 6: unitX = new float[] { -1, 0, 0 }; break;
                    case 3: unitX = new float[] { 0, 0, -1 }; break;
                    default: unitX = new float[] { 0, 0, 1 }; break;
                }
                float[] unitY = sourceFace <= 1
                    ? new float[] { 0, 0, 1 }
                    : new float[] { 0, 1, 0 };
                unitX = Rotate(unitX, nativeRotation);
                unitY = Rotate(unitY, nativeRotation);
                int sideU, uvU;
                // For each effective face, picks the component of the rotated vectors that carries
                // u and v. Faces 0–1 choose between x and z, faces 3 and 5 between z and y, and
                // the rest between x and y. A component with magnitude above 0.9 wins; otherwise
                // the alternative is used.
                if (effectiveFace <= 1)
                {
                    sideU = Math.Abs(unitX[0]) > 0.9f ? 0 : 2;
                    uvU = Math.Abs(unitY[2]) > 0.9f ? 2 : 0;
                }
                else if (effectiveFace == 3 || effectiveFace == 5)
                {
                    sideU = Math.Abs(unitX[2]) > 0.9f ? 2 : 1;
                    uvU = Math.Abs(unitY[1]) > 0.9f ? 1 : 2;
                }
                else
                {
                    sideU = Math.Abs(unitX[0]) > 0.9f ? 0 : 1;
                    uvU = Math.Abs(unitY[1]) > 0.9f ? 1 : 0;
                }
                // The axis code is the component index plus 1, signed by direction. Example: unitX
                // = (-1, 0, 0) with sideU 0 gives uAxis = -1.
                int uAxis = (sideU + 1) * (unitX[sideU] > 0 ? 1 : -1);
                int vAxis = (uvU + 1) * (unitY[uvU] > 0 ? 1 : -1);
                int start = targetFace * 7;
                output[start] = (byte)(global ? 4 : 3);
                output[start + 1] = output[start + 2] = 1;
                output[start + 3] = (byte)tileWidth;
                output[start + 4] = (byte)tileHeight;
                output[start + 5] = (byte)(sbyte)uAxis;
                output[start + 6] = (byte)(sbyte)vAxis;
                var values = new[] { x, y, width, height };
                for (int i = 0; i < 4; i++)
                {
                    // Floats are stored little-endian on any platform. Value i of face f lands at
                    // byte offset f × 16 + i × 4.
                    byte[] bytes = BitConverter.GetBytes(values[i]);
                    if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
                    Buffer.BlockCopy(bytes,
                        0, rects, (targetFace * 4 + i) * 4, 4);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads quaternion x, y, z, w by reflection, requires finite values with unit length
        /// within 0.001, and applies the quaternion's rotation matrix to the direction. The
        /// identity (0, 0, 0, 1) returns the direction unchanged. The thrown ArgumentException is
        /// caught in WriteAtlas, which then returns false.
        /// </summary>
        private static float[] Rotate(float[] direction, object quaternion)
        {
            float x = Convert.ToSingle(Read(quaternion, "x"));
            float y = Convert.ToSingle(Read(quaternion, "y"));
            float z = Convert.ToSingle(Read(quaternion, "z"));
            float w = Convert.ToSingle(Read(quaternion, "w"));
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(w)
                    || Math.Abs(x * x + y * y + z * z + w * w - 1) > 0.001f)
                throw new ArgumentException("Invalid native rotation");
            return new[] {
                (1 - 2 * (y * y + z * z)) * direction[0]
                    + 2 * (x * y - z * w) * direction[1]
                    + 2 * (x * z + y * w) * direction[2],
                2 * (x * y + z * w) * direction[0]
                    + (1 - 2 * (x * x + z * z)) * direction[1]
                    + 2 * (y * z - x * w) * direction[2],
                2 * (x * z - y * w) * direction[0]
                    + 2 * (y * z + x * w) * direction[1]
                    + (1 - 2 * (x * x + y * y)) * direction[2]
            };
        }

        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Returns ±(index + 1) when exactly one component is ±1 within 0.001 and the others are
        /// within 0.001 of zero; otherwise 0. Example: (0, -1, 0) gives -2, while (0.7, 0.7, 0)
        /// gives 0.
        /// </summary>
        private static int Axis(object vector)
        {
            if (vector == null) return 0;
            var values = new[] {
                Convert.ToSingle(Read(vector, "x")),
                Convert.ToSingle(Read(vector, "y")),
                Convert.ToSingle(Read(vector, "z"))
            };
            int found = 0;
            for (int axis = 0; axis < values.Length; axis++)
            {
                float value = values[axis];
                if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
                if (Math.Abs(value) > 0.999f && Math.Abs(value) < 1.001f)
                {
                    if (found != 0) return 0;
                    found = value < 0 ? -axis - 1 : axis + 1;
                }
                else if (Math.Abs(value) > 0.001f)
                {
                    return 0;
                }
            }
            return found;
        }

        /// <summary>
        /// Tries a field first. A missing field or one holding null falls through to a property of
        /// the same name, and the result is null when neither exists. A null target throws, which
        /// the callers' catch blocks turn into false.
        /// </summary>
        private static object Read(object target, string name)
        {
            var type = target.GetType();
            var field = type.GetField(name, Members);
            object value = field?.GetValue(target);
            if (value != null) return value;
            var property = type.GetProperty(name, Members);
            return property == null ? null : property.GetValue(target, null);
        }
    }
}
