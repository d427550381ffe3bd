using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>Provides compile-time Git source information.</summary>
[ExcludeFromCodeCoverage] // [DebuggerNonUserCode] is more applicable, but unavailable in .NET 3.5
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
internal static class ThisAssembly
{
    /// <summary>Gets the Git commit ID.</summary>
    internal const string GitCommitId = "fb0a155544815993e2e71041dfc9f6474840afbe";
    /// <summary>Gets the last Git commit date (UTC).</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639306029790000000L, DateTimeKind.Utc);
    /// <summary>Gets the last Git commit author date (UTC).</summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639306029790000000L, DateTimeKind.Utc);
    /// <summary>Gets a value indicating whether this release is publicly released.</summary>
    internal const bool IsPublicRelease = true;
    /// <summary>Gets a value indicating whether this release is a prerelease.</summary>
    internal const bool IsPrerelease = false;
    /// <summary>Gets the NPM-compatible assembly version.</summary>
    internal const string AssemblyInformationalVersion = "1.0.116+fb0a155544";
    /// <summary>Gets the #.#.#.# assembly file version, where the last integer can be anything from 1 to 65,534.</summary>
    internal const string AssemblyFileVersion = "1.0.116.64266";
    /// <summary>Gets assembly version in uniform format.</summary>
    internal const string AssemblyVersion = "1.0.116.64266";
    /// <summary>Gets the name of the built dll.</summary>
    internal const string AssemblyName = "Resto.Front.Api.Spark130.FFD12.Plugin";
    /// <summary>Gets the title of the built dll.</summary>
    internal const string AssemblyTitle = "Resto.Front.Api.Spark130.FFD12.Plugin";
    /// <summary>Gets the default namespace for types in the built dll.</summary>
    internal const string RootNamespace = "Resto.Front.Api.Spark130.FFD12.Plugin";
    /// <summary>Gets the configuration (e.g. Debug or Release).</summary>
    internal const string AssemblyConfiguration = "Release";
}
