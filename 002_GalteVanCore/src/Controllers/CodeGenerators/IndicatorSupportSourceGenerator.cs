/*
 * Generates C# source that lets indicator classes be created through factory methods. It scans the
 * given syntax trees for non-abstract classes that derive from a type named Indicator. For each
 * such class it writes a new tree. That tree can extend the partial Indicator class with cached
 * factory overloads, and it always extends the partial Strategy class with overloads that forward
 * to those factories. The factory parameters come from the class's properties that carry a
 * GalteVanProperty attribute. All inputs are read before anything is generated, so the returned
 * trees depend only on the given source trees.
 */
namespace GalteVan.Core.Controllers.CodeGenerators;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Text;

public static class IndicatorSupportSourceGenerator
{
	/// <summary>
	/// Returns one parsed tree per distinct indicator class name, in the order the classes are
	/// found; the list is empty when no class qualifies.
	/// </summary>
	public static IReadOnlyList<SyntaxTree> GenerateTrees(IEnumerable<SyntaxTree> sourceTrees)
	{
		List<SyntaxTree> syntaxTrees = sourceTrees.ToList();
		// All input text is joined into one string so that the existence check on factory text
		// below can search every file at once.
		string compilationText = string.Join(Environment.NewLine, syntaxTrees.Select(tree => tree.GetText().ToString()));
		HashSet<string> generatedClasses = new(StringComparer.Ordinal);
		List<SyntaxTree> generatedTrees = new();

		foreach (ClassDeclarationSyntax declaration in syntaxTrees
			.SelectMany(tree => tree.GetCompilationUnitRoot().DescendantNodes().OfType<ClassDeclarationSyntax>())
			.Where(IsIndicatorDeclaration))
		{
			string className = declaration.Identifier.ValueText;
			// The name set is ordinal, so only the first declaration found for a name gets a tree.
			// Later partial parts, or same-named classes in other namespaces, are skipped, and
			// their properties and usings are ignored.
			if (string.IsNullOrWhiteSpace(className) || !generatedClasses.Add(className))
				continue;

			// Skips the Indicator part of classes whose factory text already appears anywhere in the
			// input, so a hand-written or previously generated "public X X(" method (Indicator.cs
			// spells it "public GalteVan.Custom.Indicators.X X(") is not emitted twice; the Strategy
			// part is still made, with the parameters of the factories Indicator already has. The
			// check is plain text, so a match inside a comment or string also suppresses the
			// Indicator part.
			bool indicatorPartWritten = compilationText.Contains($"public {className} {className}(", StringComparison.Ordinal) ||
				compilationText.Contains($"public GalteVan.Custom.Indicators.{className} {className}(", StringComparison.Ordinal);
			// These are methods named like the class, declared directly in any class named
			// Indicator in any of the trees. When the list is non-empty, these signatures replace
			// the default pair of Strategy overloads.
			List<MethodDeclarationSyntax> factories = syntaxTrees
				.SelectMany(tree => tree.GetCompilationUnitRoot().DescendantNodes().OfType<MethodDeclarationSyntax>())
				.Where(method => method.Identifier.ValueText == className && method.Parent is ClassDeclarationSyntax { Identifier.ValueText: "Indicator" })
				.ToList();

			// Enums nested in the class are collected so that property types that refer to them
			// can be qualified with the class name in the generated code.
			HashSet<string> nestedEnumNames = declaration.Members
				.OfType<EnumDeclarationSyntax>()
				.Select(enumDeclaration => enumDeclaration.Identifier.ValueText)
				.ToHashSet(StringComparer.Ordinal);

			// Only properties with the GalteVanProperty attribute become parameters, in
			// declaration order, and that order fixes the parameter order of the generated
			// factories.
			List<PropertyDeclarationSyntax> properties = declaration.Members
				.OfType<PropertyDeclarationSyntax>()
				.Where(HasGalteVanPropertyAttribute)
				.ToList();

			// The fixed using always comes first, followed by the usings of the declaring file
			// only. Duplicates are dropped by exact trimmed text.
			List<string> sourceUsings = new[] { "using GalteVan.Custom.Indicators;" }
				.Concat(declaration.SyntaxTree.GetCompilationUnitRoot().Usings.Select(usingDirective => usingDirective.WithoutTrivia().ToFullString().Trim()))
				.Where(usingDirective => !string.IsNullOrWhiteSpace(usingDirective))
				.Distinct(StringComparer.Ordinal)
				.ToList();

			// The path gives each tree a distinct name, and the first-occurrence rule keeps two
			// trees from sharing a path.
			generatedTrees.Add(CSharpSyntaxTree.ParseText(
				GenerateIndicatorSupportCode(className, properties, nestedEnumNames, sourceUsings, !indicatorPartWritten, factories),
				CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Preview),
				path: $"{className}.GalteVan.g.cs",
				encoding: Encoding.UTF8));
		}

		return generatedTrees;
	}

	/// <summary>
	/// The match is on the simple base-type name alone, so both "A.B.Indicator" and a generic
	/// "Indicator&lt;T&gt;" qualify. A class named Indicator that derives from IndicatorBase does
	/// not qualify.
	/// </summary>
	private static bool IsIndicatorDeclaration(ClassDeclarationSyntax declaration)
	{
		if (declaration.Modifiers.Any(SyntaxKind.AbstractKeyword))
			return false;

		BaseListSyntax? baseList = declaration.BaseList;
		if (baseList is null)
			return false;

		return baseList.Types.Any(baseType => string.Equals(GetSimpleTypeName(baseType.Type), "Indicator", StringComparison.Ordinal));
	}

	/// <summary>
	/// For "global::A.B.Indicator", the qualified-name case recurses into the right side and yields
	/// "Indicator". The fallback takes the text after the last dot.
	/// </summary>
	private static string GetSimpleTypeName(TypeSyntax type)
	{
		return type switch
		{
			IdentifierNameSyntax identifierName => identifierName.Identifier.ValueText,
			QualifiedNameSyntax qualifiedName => GetSimpleTypeName(qualifiedName.Right),
			AliasQualifiedNameSyntax aliasedName => aliasedName.Name.Identifier.ValueText,
			GenericNameSyntax genericName => genericName.Identifier.ValueText,
			_ => type.ToString().Split('.').Last().Replace("global::", string.Empty, StringComparison.Ordinal)
		};
	}

	private static string GenerateIndicatorSupportCode(string className, IEnumerable<PropertyDeclarationSyntax> properties, ISet<string> nestedEnumNames, IEnumerable<string> sourceUsings, bool withIndicatorPart, IReadOnlyList<MethodDeclarationSyntax> factories)
	{
		var parameters = properties
			.Select(property =>
			{
				string propertyName = property.Identifier.ValueText;
				return new
				{
					PropertyName = propertyName,
					ParameterName = string.IsNullOrEmpty(propertyName) ? string.Empty : char.ToLowerInvariant(propertyName[0]) + propertyName[1..],
					TypeName = NormalizeGeneratedTypeName(property.Type.ToString(), className, nestedEnumNames)
				};
			})
			.Where(parameter => !string.IsNullOrWhiteSpace(parameter.PropertyName))
			.ToList();

		string signatureParameters = string.Join(", ", parameters
			.Select(parameter => parameter.TypeName + " " + parameter.ParameterName));
		string callParameters = string.Join(", ", parameters
			.Select(parameter => parameter.ParameterName));
		// The leading comma is added only when parameters exist, so a class with no attributed
		// properties gets "(input, options)" with no stray comma.
		string extraSignatureParameters = string.IsNullOrWhiteSpace(signatureParameters) ? string.Empty : ", " + signatureParameters;
		string extraCallParameters = string.IsNullOrWhiteSpace(callParameters) ? string.Empty : ", " + callParameters;
		// For properties Period and Smooth this becomes "cacheIndicator.EqualsInput(input) &&
		// cacheIndicator.Period == period && cacheIndicator.Smooth == smooth". A cached instance
		// is reused only when every value matches under ==.
		string cacheMatchExpression = "cacheIndicator.EqualsInput(input)";
		foreach (var parameter in parameters)
		{
			cacheMatchExpression += $" && cacheIndicator.{parameter.PropertyName} == {parameter.ParameterName}";
		}

		string propertyAssignments = string.Join(Environment.NewLine, parameters
			.Select(parameter => $"\t\t\tindicator.{parameter.PropertyName} = {parameter.ParameterName};"));
		string sourceUsingBlock = string.Join(Environment.NewLine, sourceUsings);
		if (!string.IsNullOrWhiteSpace(sourceUsingBlock))
		{
			// The trailing newline keeps the first generated namespace from joining the last using
			// line.
			sourceUsingBlock += Environment.NewLine;
		}

		// The first overload uses the script's own Input; the Strategy overloads bind the shared
		// indicator to the strategy's data context before delegating, so cached indicators come
		// from that context. Where Indicator already has factories, each gets a Strategy overload
		// of its parameters that hands them on.
		string indicatorPart = $@"
namespace GalteVan.Custom.Indicators
{{
	public partial class Indicator : GalteVan.Core.DataCalc.IndicatorBase
	{{
		public {className} {className}({signatureParameters}{(string.IsNullOrWhiteSpace(signatureParameters) ? string.Empty : ", ")}GalteVan.Core.DataCalc.ScriptOptions options = null)
		{{
			return {className}(Input{extraCallParameters}, options);
		}}

		public {className} {className}(GalteVan.Chart.Interfaces.ISeries<double> input{extraSignatureParameters}, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{{
			System.Collections.Generic.IEnumerable<{className}> cache = DataCalcContext.GetIndicatorCache<{className}>();
			foreach (var cacheIndicator in cache)
			{{
				if ({cacheMatchExpression})
					return cacheIndicator;
			}}
			var indicator = DataCalcContext.CreateIndicator<{className}>(input, false, options);
{propertyAssignments}
			indicator.ChangeState();
			return indicator;
		}}
	}}
}}
";
		// Each existing factory's parameter list is copied verbatim, defaults included. The
		// forwarding call passes only the parameter names, positionally and in the same order.
		string strategyPart = factories.Count > 0
			? string.Join(Environment.NewLine + Environment.NewLine, factories.Select(factory => $@"		public {className} {className}{factory.ParameterList}
		{{
			indicator.SetDataCalcContext(GetDataCalcContext());
			return indicator.{className}({string.Join(", ", factory.ParameterList.Parameters.Select(parameter => parameter.Identifier.ValueText))});
		}}"))
			: $@"		public {className} {className}({signatureParameters}{(string.IsNullOrWhiteSpace(signatureParameters) ? string.Empty : ", ")}GalteVan.Core.DataCalc.ScriptOptions options = null)
		{{
			indicator.SetDataCalcContext(GetDataCalcContext());
			return indicator.{className}(Input{extraCallParameters}, options);
		}}

		public {className} {className}(GalteVan.Chart.Interfaces.ISeries<double> input{extraSignatureParameters}, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{{
			indicator.SetDataCalcContext(GetDataCalcContext());
			return indicator.{className}(input{extraCallParameters}, options);
		}}";
		// Disabling the nullable context lets "options = null" and unannotated reference types
		// compile without nullable warnings. The Strategy part is emitted even when the Indicator
		// part is not.
		return $@"#nullable disable
{sourceUsingBlock}{(withIndicatorPart ? indicatorPart : string.Empty)}
namespace GalteVan.Custom.Strategies
{{
	public partial class Strategy : GalteVan.Core.DataCalc.StrategyBase
	{{
{strategyPart}
	}}
}}";
	}

	/// <summary>
	/// With a nested enum Mode in class Foo, "Mode?" becomes "Foo.Mode?". The DateTime spellings
	/// listed get the System qualifier, so they resolve without a System using. Every other
	/// spelling, such as "Nullable&lt;Mode&gt;", passes through unchanged.
	/// </summary>
	private static string NormalizeGeneratedTypeName(string typeName, string className, ISet<string> nestedEnumNames)
	{
		string nullableSuffix = typeName.EndsWith("?", StringComparison.Ordinal) ? "?" : string.Empty;
		string baseTypeName = nullableSuffix.Length == 0 ? typeName : typeName[..^1];
		if (nestedEnumNames.Contains(baseTypeName))
		{
			return className + "." + baseTypeName + nullableSuffix;
		}

		return typeName switch
		{
			"DateTime" => "System.DateTime",
			"DateTime?" => "System.DateTime?",
			"Nullable<DateTime>" => "System.Nullable<System.DateTime>",
			"System.Nullable<DateTime>" => "System.Nullable<System.DateTime>",
			_ => typeName
		};
	}

	private static bool HasGalteVanPropertyAttribute(PropertyDeclarationSyntax propertyDeclaration)
	{
		return propertyDeclaration.AttributeLists
			.SelectMany(attributeList => attributeList.Attributes)
			.Any(attribute =>
			{
				// Only the name counts and arguments are ignored, so
				// "[Core.GalteVanProperty(...)]" and "[GalteVanPropertyAttribute]" both match.
				string attributeName = attribute.Name.ToString().Split('.').Last();
				return string.Equals(attributeName, "GalteVanProperty", StringComparison.Ordinal) ||
					string.Equals(attributeName, "GalteVanPropertyAttribute", StringComparison.Ordinal);
			});
	}
}
