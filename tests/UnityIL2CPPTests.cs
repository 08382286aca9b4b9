/*
 * Checks the IL2CPP metadata generator against this test assembly itself: sample types declared
 * here are read with Mono.Cecil, and the generated C++ text is searched for the tables, names and
 * pointers each sample should yield. Output runs Program.Main lazily on this assembly and caches
 * the file text for every test that reads it; other tests call the naming, generic-sharing, vtable
 * and marshaling helpers directly on Cecil definitions. Il2CppSampleBox, Il2CppSamplePoint and
 * Il2CppSampleUnion supply types with known shapes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.GenericSharing;
using Unity.IL2CPP.Marshaling;
using Unity.IL2CPP.Metadata;
using Xunit;

/// <summary>
/// Generic sample with one nested class, one property, a method generic over U that takes and
/// returns T, a method whose array depends only on U, and a ToString override; Cecil names it
/// Il2CppSampleBox`1.
/// </summary>
public class Il2CppSampleBox<T>
{
    public class Inner { }

    public T Value { get; set; }

    public static T[] Make<U>(U seed, T first) { return new T[] { first }; }
    public static U[] MakeMany<U>(int count) { return new U[count]; }

    public override string ToString() { return "box"; }
}

/// <summary>
/// Sequential struct of two ints, used as the blittable case and, as an array, the pinnable case.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Il2CppSamplePoint { public int X; public int Y; }

/// <summary>
/// Both fields share offset zero; the test expects overlapping fields to still count as blittable.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct Il2CppSampleUnion { [FieldOffset(0)] public int Whole; [FieldOffset(0)] public float Real; }

public class UnityIL2CPPTests
{
    /// <summary>
    /// Lazy runs the generator once per test process and shares the text; if Main fails the
    /// assertion inside the factory, Lazy caches that exception and rethrows it to every test that
    /// reads Output.
    /// </summary>
    static readonly Lazy<string> Output = new Lazy<string>(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), "il2cpp-meta-" + Guid.NewGuid().ToString("N") + ".cpp");
        // The test assembly path and the output file path are passed as the two positional
        // arguments.
        Assert.Equal(0, Unity.IL2CPP.Program.Main(new[] { typeof(UnityIL2CPPTests).Assembly.Location, path }));
        return File.ReadAllText(path);
    });

    static TypeDefinition Sample()
    {
        // ReadModule loads a new module on each call, so each test works on its own definitions;
        // the backtick form is the metadata name of a one-parameter generic type.
        return ModuleDefinition.ReadModule(typeof(UnityIL2CPPTests).Assembly.Location).GetType("Il2CppSampleBox`1");
    }

    [Fact]
    public void MethodInfoNamesMethodAndPointsAtItsParameterInfos()
    {
        var method = Sample().Methods.First(m => m.Name == "Make");
        // Carriage returns are stripped so this multi-line pattern matches whatever line endings
        // were written.
        Assert.Contains("MethodInfo " + Naming.ForMethodInfo(method) + " = \n{\n\t\"Make\", /* name */", Output.Value.Replace("\r", ""));
        Assert.Contains("\t" + Naming.ForParameterInfos(method) + ", /* parameters */", Output.Value);
        // Each parameter entry records its position: seed at 0 and first at 1, giving a count of
        // 2.
        Assert.Contains("{\"seed\", 0, ", Output.Value);
        Assert.Contains("{\"first\", 1, ", Output.Value);
        Assert.Contains("\t2, /* parameters_count */", Output.Value);
    }

    [Fact]
    public void NestedTypeTableListsInnerClass()
    {
        var type = Sample();
        // The nested type table has two entries: the inner class followed by a NULL terminator.
        Assert.Contains("static TypeInfo* " + Naming.ForNestedTypeInfos(type) + "[2] =\n{\n\t&" + Naming.ForTypeInfo(type.NestedTypes[0]) + ",\n\tNULL", Output.Value.Replace("\r", ""));
    }

    [Fact]
    public void PropertyInfoNamesPropertyAndItsAccessors()
    {
        var type = Sample();
        var property = type.Properties.Single();
        var text = Output.Value;
        // The property's variable name is formed from both the property and its declaring type.
        Assert.Contains("static PropertyInfo " + Naming.ForPropertyInfo(property, type), text);
        Assert.Contains("\t\"Value\", /* name */", text);
        Assert.Contains("\t&" + Naming.ForMethodInfo(property.GetMethod) + ", /* get */", text);
        Assert.Contains("\t&" + Naming.ForMethodInfo(property.SetMethod) + ", /* set */", text);
    }

    [Fact]
    public void GenericMethodGetsRuntimeGenericDataForItsArray()
    {
        var method = Sample().Methods.First(m => m.Name == "MakeMany");
        // MakeMany creates an array of its own type argument U, so its runtime generic context
        // holds exactly one Array entry, and the generated C++ declares a one-element RGCTX data
        // array for it.
        var data = GenericSharingAnalysis.RuntimeGenericContextFor(method).RuntimeGenericDatas.Single();
        Assert.Equal(RuntimeGenericContextInfo.Array, data.InfoType);
        Assert.Contains("static Il2CppRGCTXData " + Naming.ForMethod(method) + "_RGCTXData[1]", Output.Value);

        // Make uses only the type's T, which is no method-level data.
        Assert.Empty(GenericSharingAnalysis.RuntimeGenericContextFor(Sample().Methods.First(m => m.Name == "Make")).RuntimeGenericDatas);
    }

    [Fact]
    public void OverrideTakesTheSlotOfTheMethodItOverrides()
    {
        var type = Sample();
        var toString = type.Methods.First(m => m.Name == "ToString");
        var builder = new VTableBuilder();
        // Object.ToString is reached through the sample's base type; the override must reuse that
        // slot index rather than receive a new one.
        var objectToString = type.BaseType.Resolve().Methods.First(m => m.Name == "ToString");
        Assert.Equal(builder.IndexFor(objectToString), builder.IndexFor(toString));
        // The slot at that index in the sample's vtable holds the override itself.
        Assert.Same(toString, builder.VTableFor(type).Slots[builder.IndexFor(toString)]);
        // Make is static, and IndexFor answers -1 for it.
        Assert.Equal(-1, builder.IndexFor(type.Methods.First(m => m.Name == "Make")));
    }

    [Fact]
    public void BlittableAndPinnableAnswers()
    {
        var module = ModuleDefinition.ReadModule(typeof(UnityIL2CPPTests).Assembly.Location);
        var point = module.GetType("Il2CppSamplePoint");
        // Point is blittable and an array of it pinnable; string is not blittable yet can be
        // pinned; bool is not blittable, since its native form need not match its managed size.
        Assert.True(MarshalingUtils.IsBlittable(point));
        Assert.True(MarshalingUtils.IsPinnable(new ArrayType(point)));
        Assert.True(MarshalingUtils.IsBlittable(module.GetType("Il2CppSampleUnion")));
        Assert.False(MarshalingUtils.IsBlittable(module.TypeSystem.String));
        Assert.True(MarshalingUtils.IsPinnable(module.TypeSystem.String));
        Assert.False(MarshalingUtils.IsBlittable(module.TypeSystem.Boolean));
    }

    [Fact]
    public void BadArgumentsPrintUsageAndExitWith2()
    {
        // Exit code 2 covers both an empty argument list and an input assembly that does not
        // exist.
        Assert.Equal(2, Unity.IL2CPP.Program.Main(new string[0]));
        Assert.Equal(2, Unity.IL2CPP.Program.Main(new[] { "missing.dll", "out.cpp" }));
    }
}
