/*
 * Scans C# syntax trees for non-generic, non-abstract classes that derive from the SDK's
 * StrategyBase or IndicatorBase, and emits for each one a sealed host class deriving from a core
 * strategy or indicator host that is generic over the script type. GenerateTrees drives the work
 * per tree. It records which names refer to the SDK namespace, classifies each class, collects its
 * Parameter-marked properties and nested type names, then has GenerateHostSource assemble the text
 * and parses it back into a tree. Each marked property becomes a proxy that forwards get and set
 * to a member named Sdk. All matching is done on syntax text rather than a semantic model.
 */
using System.Text;
using GalteVan.SDK;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GalteVan.Core.Controllers.CodeGenerators;

/// <summary>
/// Generates host runtime files that project SDK parameter properties
/// onto the native Strategy/Indicator parameter system.
/// </summary>
public static class SdkScriptHostSourceGenerator
{
    /// <summary>
    /// Appended to the script's class name to form the host name, so MyStrategy becomes
    /// MyStrategyGalteVanHost; it also prefixes the generated file path.
    /// </summary>
    public const string HostSuffix = "GalteVanHost";

    /// <summary>
    /// Returns only the new host trees, never the input trees, so empty input yields an empty list.
    /// Hosts appear in input-tree order and then document order within each tree.
    /// </summary>
    public static IReadOnlyList<SyntaxTree> GenerateTrees(IEnumerable<SyntaxTree> sourceTrees)
    {
        var generatedTrees = new List<SyntaxTree>();
        // Keyed on namespace plus host name across all trees, so two files declaring the same
        // script name in the same namespace yield one host, the first one seen.
        var generatedNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var sourceTree in sourceTrees.ToList())
        {
            var root = sourceTree.GetCompilationUnitRoot();
            var sdkImports = GetSdkImports(root);
            // Holds every class name in this file, nested ones included, and is used only for the
            // host-name collision check below.
            var declaredTypeNames = root.DescendantNodes()
                .OfType<ClassDeclarationSyntax>()
                .Select(declaration => declaration.Identifier.ValueText)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var declaration in root.DescendantNodes().OfType<ClassDeclarationSyntax>())
            {
                // The host refers to the script by its bare name with no type arguments, so
                // generic classes are skipped, as are abstract ones.
                if (declaration.TypeParameterList is not null)
                    continue;
                if (declaration.Modifiers.Any(SyntaxKind.AbstractKeyword))
                    continue;

                var scriptKind = GetSdkScriptKind(declaration, sdkImports);
                if (scriptKind == SdkScriptKind.None)
                    continue;

                var sourceName = declaration.Identifier.ValueText;
                var hostName = sourceName + HostSuffix;
                // Takes the innermost enclosing namespace, block or file-scoped; a class in the
                // global namespace gets an empty name.
                var namespaceName = declaration.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault()?.Name.ToString() ?? string.Empty;
                var metadataName = namespaceName + "." + hostName;
                // A class in the same file already named like the host, for example
                // MyStrategyGalteVanHost next to MyStrategy, suppresses generation so the output
                // does not declare that type a second time.
                if (declaredTypeNames.Contains(hostName))
                    continue;
                if (!generatedNames.Add(metadataName))
                    continue;

                // Only properties written in this declaration's own body are proxied.
                var properties = declaration.Members
                    .OfType<PropertyDeclarationSyntax>()
                    .Where(HasSdkParameterAttribute)
                    .ToList();
                // Direct nested enums, classes and structs are collected by name so that a
                // property typed with one, for example Mode, can be qualified as
                // global::Ns.MyStrategy.Mode, because the host sits outside the script's scope.
                var nestedTypeNames = declaration.Members
                    .Where(member => member is EnumDeclarationSyntax or ClassDeclarationSyntax or StructDeclarationSyntax)
                    .Select(member => member switch
                    {
                        EnumDeclarationSyntax enumDeclaration => enumDeclaration.Identifier.ValueText,
                        ClassDeclarationSyntax classDeclaration => classDeclaration.Identifier.ValueText,
                        StructDeclarationSyntax structDeclaration => structDeclaration.Identifier.ValueText,
                        _ => string.Empty
                    })
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToHashSet(StringComparer.Ordinal);
                var source = GenerateHostSource(root, declaration, namespaceName, sourceName, hostName, scriptKind, properties, nestedTypeNames);
                // For MyStrategy the tree path is MyStrategyGalteVanHost.GalteVan.SDK.g.cs.
                generatedTrees.Add(CSharpSyntaxTree.ParseText(
                    source,
                    CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Preview),
                    path: hostName + ".GalteVan.SDK.g.cs",
                    encoding: Encoding.UTF8));
            }
        }

        return generatedTrees;
    }

    /// <summary>
    /// The result always holds "GalteVan.SDK" and gains an entry for each matching using directive
    /// anywhere in this tree; directives in other trees are not seen.
    /// </summary>
    private static HashSet<string> GetSdkImports(CompilationUnitSyntax root)
    {
        var imports = new HashSet<string>(StringComparer.Ordinal)
        {
            "GalteVan.SDK"
        };

        // Only a `using` whose target is exactly GalteVan.SDK counts; a plain import adds the
        // empty string, which later lets an unqualified StrategyBase or IndicatorBase match, while
        // an alias adds the alias name.
        foreach (var usingDirective in root.DescendantNodes().OfType<UsingDirectiveSyntax>().Where(usingDirective => usingDirective.Name?.ToString() == "GalteVan.SDK"))
        {
            // A plain import adds the empty string, while "using Sdk = GalteVan.SDK;" adds "Sdk".
            imports.Add(usingDirective.Alias?.Name.Identifier.ValueText ?? string.Empty);
        }

        return imports;
    }

    private static SdkScriptKind GetSdkScriptKind(ClassDeclarationSyntax declaration, ISet<string> sdkImports)
    {
        if (declaration.BaseList is null)
            return SdkScriptKind.None;

        foreach (var baseType in declaration.BaseList.Types)
        {
            // Matching is textual, so "global::GalteVan.SDK.StrategyBase" is reduced to
            // "GalteVan.SDK.StrategyBase" before being split into namespace and simple name.
            var normalizedType = baseType.Type.ToString().Replace("global::", string.Empty, StringComparison.Ordinal);
            // "Sdk.StrategyBase" gives the simple name StrategyBase and the qualifier "Sdk", which
            // then has to appear in sdkImports.
            var typeName = normalizedType.Split('.').Last();
            if (typeName is not ("StrategyBase" or "IndicatorBase"))
                continue;

            var namespaceName = normalizedType.Contains('.') ? normalizedType[..normalizedType.LastIndexOf('.')] : string.Empty;
            // A base type matches when it is fully qualified with GalteVan.SDK, qualified by a
            // recorded alias, or unqualified with a plain import present. An unqualified base with
            // no import is never treated as an SDK script, so a local class named StrategyBase is
            // not picked up.
            if (namespaceName == "GalteVan.SDK"
                || (!string.IsNullOrWhiteSpace(namespaceName) && sdkImports.Contains(namespaceName))
                || (string.IsNullOrWhiteSpace(namespaceName) && sdkImports.Contains(string.Empty)))
            {
                // The first base-list entry that matches decides the kind.
                return typeName == "StrategyBase" ? SdkScriptKind.Strategy : SdkScriptKind.Indicator;
            }
        }

        return SdkScriptKind.None;
    }

    private static string GenerateHostSource(
        CompilationUnitSyntax root,
        ClassDeclarationSyntax declaration,
        string namespaceName,
        string sourceName,
        string hostName,
        SdkScriptKind kind,
        IReadOnlyList<PropertyDeclarationSyntax> properties,
        ISet<string> nestedTypeNames)
    {
        // Property type text and range expressions are copied verbatim, so all of the source
        // file's usings are repeated. The global keyword is stripped so the output does not
        // declare global usings a second time, and exact-text duplicates are dropped.
        var usings = root.DescendantNodes()
            .OfType<UsingDirectiveSyntax>()
            .Select(usingDirective => usingDirective.WithGlobalKeyword(default).ToString())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The global:: prefix keeps the script type from resolving against a like-named type in
        // the host's own namespace.
        var fullSourceType = string.IsNullOrWhiteSpace(namespaceName)
            ? "global::" + sourceName
            : "global::" + namespaceName + "." + sourceName;
        var baseClass = kind == SdkScriptKind.Strategy
            ? "global::GalteVan.Core.DataCalc.SdkRuntime.SdkStrategyHost"
            : "global::GalteVan.Core.DataCalc.SdkRuntime.SdkIndicatorHost";
        // Uses the class-level Display Name literal when present and falls back to the class name.
        var sdkDisplayName = GetSdkDisplayName(declaration) ?? sourceName;
        var displayNameConstantName = kind == SdkScriptKind.Strategy ? "StrategyName" : "IndicatorName";
        // A display name My "Fast" One becomes private const string StrategyName = "My \"Fast\"
        // One";.
        var displayNameConstant = $"private const string {displayNameConstantName} = \"{EscapeStringLiteral(sdkDisplayName)}\";";
        var proxies = string.Join(Environment.NewLine + Environment.NewLine, properties.Select(property => GenerateParameterProxy(property, fullSourceType, nestedTypeNames)));
        var classBody = string.IsNullOrWhiteSpace(proxies)
            ? displayNameConstant
            : displayNameConstant + Environment.NewLine + Environment.NewLine + proxies;

        // A block namespace is always emitted, even when the source used a file-scoped one; an
        // empty namespace places the host in the global namespace.
        var namespaceStart = string.IsNullOrWhiteSpace(namespaceName)
            ? string.Empty
            : $"namespace {namespaceName}\n{{\n";
        var namespaceEnd = string.IsNullOrWhiteSpace(namespaceName) ? string.Empty : "\n}";

        // With $$ the single braces stay literal and only double braces interpolate.
        // EditorBrowsable Never hides the host from editor completion.
        return $$"""
#nullable enable
{{string.Join(Environment.NewLine, usings)}}

{{namespaceStart}}[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
public sealed class {{hostName}} : {{baseClass}}<{{fullSourceType}}>
{
{{Indent(classBody, 1)}}
}{{namespaceEnd}}
""";
    }

    /// <summary>
    /// Emits the GalteVanProperty marker, a Display attribute in the "Parameters" group, an
    /// optional Range attribute, and a property that reads and writes the same-named member on Sdk.
    /// </summary>
    private static string GenerateParameterProxy(PropertyDeclarationSyntax property, string fullSourceType, ISet<string> nestedTypeNames)
    {
        var propertyName = property.Identifier.Text;
        var typeName = property.Type.ToString();
        // Only a type whose whole text equals a nested name is qualified; a form like "Mode?"
        // keeps its text as written.
        if (nestedTypeNames.Contains(typeName))
        {
            typeName = fullSourceType + "." + typeName;
        }

        var sdkDisplayName = GetSdkParameterDisplayName(property) ?? property.Identifier.ValueText;
        var displayName = EscapeStringLiteral(sdkDisplayName);
        var rangeSource = GetSdkParameterRangeSource(property);

        // When there is no range, its line stays blank, and Indent leaves blank lines without a
        // prefix.
        return $$"""
	[global::GalteVan.Core.Attributes.GalteVanProperty]
	[global::System.ComponentModel.DataAnnotations.Display(Name = "{{displayName}}", GroupName = "Parameters")]
{{rangeSource}}
	public {{typeName}} {{propertyName}}
	{
		get => Sdk.{{propertyName}};
		set => Sdk.{{propertyName}} = value;
	}
""";
    }

    /// <summary>
    /// Splits on CRLF or LF, puts the tab prefix on each non-blank line and rejoins with the
    /// platform newline. A negative level counts as zero, and whitespace-only input returns empty.
    /// </summary>
    private static string Indent(string value, int levels)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var prefix = new string('\t', Math.Max(0, levels));
        return string.Join(Environment.NewLine, value.Split(["\r\n", "\n"], StringSplitOptions.None).Select(line => string.IsNullOrWhiteSpace(line) ? line : prefix + line));
    }

    private static bool HasSdkParameterAttribute(PropertyDeclarationSyntax property)
    {
        // Matches on the last dotted segment, so Parameter or ParameterAttribute from any
        // namespace counts.
        return property.AttributeLists.SelectMany(list => list.Attributes).Any(attribute =>
        {
            var name = attribute.Name.ToString().Split('.').Last();
            return name is "Parameter" or nameof(ParameterAttribute);
        });
    }

    private static string? GetSdkParameterDisplayName(PropertyDeclarationSyntax property)
    {
        // Only the named Display argument counts, and only as a literal; a constant or nameof
        // expression gives null, and the property name is used instead.
        var argument = GetSdkParameterAttribute(property)?.ArgumentList?.Arguments.FirstOrDefault(argument => argument.NameEquals?.Name.Identifier.ValueText == nameof(ParameterAttribute.Display));
        return (argument?.Expression as LiteralExpressionSyntax)?.Token.ValueText;
    }

    private static string GetSdkParameterRangeSource(PropertyDeclarationSyntax property)
    {
        var sdkParameter = GetSdkParameterAttribute(property);
        // Both Min and Max must be present, and their source text is copied as is, so Min = 1, Max
        // = 200 becomes Range(1, 200).
        var minSource = sdkParameter?.ArgumentList?.Arguments.FirstOrDefault(argument => argument.NameEquals?.Name.Identifier.ValueText == nameof(ParameterAttribute.Min))?.Expression.ToString();
        var maxSource = sdkParameter?.ArgumentList?.Arguments.FirstOrDefault(argument => argument.NameEquals?.Name.Identifier.ValueText == nameof(ParameterAttribute.Max))?.Expression.ToString();
        if (!string.IsNullOrWhiteSpace(minSource) && !string.IsNullOrWhiteSpace(maxSource))
        {
            return $"\t[global::System.ComponentModel.DataAnnotations.Range({minSource}, {maxSource})]";
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the same name rule as HasSdkParameterAttribute and returns the first matching
    /// attribute.
    /// </summary>
    private static AttributeSyntax? GetSdkParameterAttribute(PropertyDeclarationSyntax property)
    {
        return property.AttributeLists
            .SelectMany(list => list.Attributes)
            .FirstOrDefault(candidate =>
            {
                var name = candidate.Name.ToString().Split('.').Last();
                return name is "Parameter" or nameof(ParameterAttribute);
            });
    }

    /// <summary>
    /// Looks for a class-level Display or DisplayAttribute and accepts only a literal named Name
    /// argument.
    /// </summary>
    private static string? GetSdkDisplayName(ClassDeclarationSyntax declaration)
    {
        var displayAttribute = declaration.AttributeLists
            .SelectMany(list => list.Attributes)
            .FirstOrDefault(candidate => candidate.Name.ToString().Split('.').Last() is "Display" or "DisplayAttribute");
        var argument = displayAttribute?.ArgumentList?.Arguments.FirstOrDefault(argument => argument.NameEquals?.Name.Identifier.ValueText == "Name");
        return (argument?.Expression as LiteralExpressionSyntax)?.Token.ValueText;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the reverse order would double the
    /// backslash just added before each quote. For example, a\b "c" becomes a\\b \"c\", and null
    /// gives an empty string.
    /// </summary>
    private static string EscapeStringLiteral(string value)
    {
        return (value ?? string.Empty).Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// None marks a class that gets no host.
    /// </summary>
    private enum SdkScriptKind
    {
        None,
        Strategy,
        Indicator
    }
}
