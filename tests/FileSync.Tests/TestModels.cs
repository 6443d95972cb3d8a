using Onnx;

namespace FileSync.Tests;

/// <summary>
/// Writes a small model set with the inputs and outputs PhotoAnalyzer reads, so real inference
/// runs on it: clip-visual.onnx, face-yunet.onnx and face-age.onnx.
/// </summary>
public static class TestModels
{
    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        Clip().WriteToFile(Path.Combine(folder, "clip-visual.onnx"));
        Detector().WriteToFile(Path.Combine(folder, "face-yunet.onnx"));
        Age().WriteToFile(Path.Combine(folder, "face-age.onnx"));
    }

    /// <summary>The mean colour projected onto 512 fixed directions.</summary>
    private static ModelProto Clip()
    {
        var weights = Enumerable.Range(0, 3 * 512).Select(i => MathF.Sin(i * 0.7f + 0.3f)).ToArray();
        return Model(Value("pixel_values", 1, 3, 224, 224), [Value("image_embeds", 1, 512)], [Floats("w", [3, 512], weights)],
            Node("GlobalAveragePool", ["pixel_values"], ["pooled"]),
            Node("Flatten", ["pooled"], ["flat"], Int("axis", 1)),
            Node("MatMul", ["flat", "w"], ["image_embeds"]));
    }

    /// <summary>
    /// A face is a bright square on a dark ground: per stride s, a cell scores twice how much
    /// brighter its 3s window is than the 5s window around it (grey 0..1), and its box is that 3s
    /// window. A white 3s square on a dark ground, at a multiple of s, scores 1 in its own cell and
    /// under 0.75 elsewhere: e.g. 96×96 at (320, 192) of a 640×480 photo is one face.
    /// </summary>
    private static ModelProto Detector()
    {
        var nodes = new List<NodeProto> { Node("Conv", ["input", "gray_w"], ["gray"]) };
        var outputs = new List<ValueInfoProto>();
        var initializers = new List<TensorProto>
        {
            Floats("gray_w", [1, 3, 1, 1], [1 / 765f, 1 / 765f, 1 / 765f]),
            Floats("two", [1], [2f]),
            Floats("anchor", [1, 1, 4], [0.5f, 0.5f, MathF.Log(3), MathF.Log(3)]),
            Longs("cells", [3], [1, -1, 1]),
        };
        foreach (var s in new[] { 8, 16, 32 })
        {
            var n = 640 / s * (640 / s);
            initializers.Add(Longs($"box_shape_{s}", [3], [1, n, 4]));
            nodes.Add(Node("AveragePool", ["gray"], [$"inner_{s}"], Ints("kernel_shape", 3 * s, 3 * s), Ints("strides", s, s), Ints("pads", s, s, s, s), Int("count_include_pad", 1)));
            nodes.Add(Node("AveragePool", ["gray"], [$"outer_{s}"], Ints("kernel_shape", 5 * s, 5 * s), Ints("strides", s, s), Ints("pads", 2 * s, 2 * s, 2 * s, 2 * s), Int("count_include_pad", 1)));
            nodes.Add(Node("Sub", [$"inner_{s}", $"outer_{s}"], [$"diff_{s}"]));
            nodes.Add(Node("Mul", [$"diff_{s}", "two"], [$"score_{s}"]));
            nodes.Add(Node("Reshape", [$"score_{s}", "cells"], [$"cls_{s}"]));
            nodes.Add(Node("Identity", [$"cls_{s}"], [$"obj_{s}"]));
            nodes.Add(Node("Expand", ["anchor", $"box_shape_{s}"], [$"bbox_{s}"]));
            outputs.AddRange([Value($"cls_{s}", 1, n, 1), Value($"obj_{s}", 1, n, 1), Value($"bbox_{s}", 1, n, 4)]);
        }
        return Model(Value("input", 1, 3, 640, 640), outputs, initializers, [.. nodes]);
    }

    /// <summary>Per face, the mean of each channel in 0..1; PhotoAnalyzer reads the third as age/100.</summary>
    private static ModelProto Age()
        => Model(Value("input", -1, 3, 96, 96), [Value("age", -1, 3)], [Floats("scale", [1], [1 / 255f])],
            Node("GlobalAveragePool", ["input"], ["pooled"]),
            Node("Flatten", ["pooled"], ["flat"], Int("axis", 1)),
            Node("Mul", ["flat", "scale"], ["age"]));

    private static ModelProto Model(ValueInfoProto input, IEnumerable<ValueInfoProto> outputs, IEnumerable<TensorProto> initializers, params NodeProto[] nodes)
    {
        var graph = new GraphProto { Name = "test", Input = { input }, Output = { outputs }, Initializer = { initializers }, Node = { nodes } };
        return new ModelProto { IrVersion = 8, ProducerName = "FileSync.Tests", OpsetImport = { new OperatorSetIdProto { Domain = "", Version = 13 } }, Graph = graph };
    }

    /// <summary>A float tensor's name and shape; -1 is a free batch dimension.</summary>
    private static ValueInfoProto Value(string name, params long[] dims)
    {
        var shape = new TensorShapeProto();
        shape.Dim.AddRange(dims.Select(d => d < 0 ? new TensorShapeProto.Types.Dimension { DimParam = "N" } : new TensorShapeProto.Types.Dimension { DimValue = d }));
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape } } };
    }

    private static NodeProto Node(string op, string[] inputs, string[] outputs, params AttributeProto[] attributes)
        => new() { OpType = op, Name = outputs[0], Input = { inputs }, Output = { outputs }, Attribute = { attributes } };

    private static TensorProto Floats(string name, long[] dims, float[] values)
        => new() { Name = name, DataType = (int)TensorProto.Types.DataType.Float, Dims = { dims }, FloatData = { values } };

    private static TensorProto Longs(string name, long[] dims, long[] values)
        => new() { Name = name, DataType = (int)TensorProto.Types.DataType.Int64, Dims = { dims }, Int64Data = { values } };

    private static AttributeProto Int(string name, long value)
        => new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    private static AttributeProto Ints(string name, params long[] values)
        => new() { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { values } };
}
