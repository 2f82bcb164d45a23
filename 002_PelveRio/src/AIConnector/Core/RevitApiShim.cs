using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Small, deterministic rewriter that repairs AI-generated Revit command
    /// scripts before Roslyn compiles them.
    ///
    /// Purpose: the AI often writes ElementId idioms of another Revit API line
    /// than the host runs, and the Pilot's execution style is a global-scope
    /// C# script.
    ///
    /// The rewriter is intentionally narrow: it only touches a handful of
    /// frequent and deterministic idioms. Anything fuzzier is left to the
    /// compiler's error report.
    /// </summary>
    internal static class RevitApiShim
    {
        /// <summary>
        /// Second-opinion rewriter: driven by the real Roslyn diagnostics of a
        /// failed compile. For each CS1061 whose message mentions ElementId and
        /// whose span reads "Value" or "IntegerValue", the spelling is swapped
        /// for the other one.
        /// </summary>


        public static string RewriteFromDiagnostics(string source, System.Collections.Generic.IEnumerable<Microsoft.CodeAnalysis.Diagnostic> diagnostics)
        {
            // A null or empty source, or no diagnostics, returns the input unchanged; callers
            // detect "no repair" by comparing strings.
            if (string.IsNullOrEmpty(source) || diagnostics == null) { return source; }
            try
            {
                // Collect swap candidates only at spans the compiler reports as
                // missing ElementId members.
                var collected = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Microsoft.CodeAnalysis.Text.TextSpan, string>>();
                foreach (var d in diagnostics)
                {
                    if (!string.Equals(d.Id, "CS1061", System.StringComparison.Ordinal)) { continue; }
                    if (!d.Location.IsInSource) { continue; }
                    // Only when the missing member belongs to ElementId — the
                    // diagnostic message must mention 'ElementId'.
                    var message = d.GetMessage();
                    if (message.IndexOf("ElementId", System.StringComparison.Ordinal) < 0) { continue; }
                    var span = d.Location.SourceSpan;
                    // Skips spans that fall outside the source or are empty, so Substring below
                    // cannot throw on diagnostics whose offsets do not match this text.
                    if (span.Start < 0 || span.End > source.Length || span.Length <= 0) { continue; }
                    var spelled = source.Substring(span.Start, span.Length);
                    // Only an exact token match is swapped; a span reading anything else, such as
                    // a longer member name, adds no candidate.
                    if (spelled == "Value") { collected.Add(new System.Collections.Generic.KeyValuePair<Microsoft.CodeAnalysis.Text.TextSpan, string>(span, "IntegerValue")); }
                    else if (spelled == "IntegerValue") { collected.Add(new System.Collections.Generic.KeyValuePair<Microsoft.CodeAnalysis.Text.TextSpan, string>(span, "Value")); }
                }
                if (collected.Count == 0) { return source; }

                // Replace from the LAST span to the FIRST so earlier offsets stay
                // valid.
                collected.Sort((a, b) => b.Key.Start.CompareTo(a.Key.Start));
                var sb = new System.Text.StringBuilder(source);
                foreach (var kv in collected)
                {
                    sb.Remove(kv.Key.Start, kv.Key.Length);
                    sb.Insert(kv.Key.Start, kv.Value);
                }
                return sb.ToString();
            }
            catch { return source; }
        }

        public static string Rewrite(string source, int revitVersion)
        {
            if (string.IsNullOrEmpty(source)) { return source; }
            try
            {
                // An unknown version (0 or less) counts as the modern API line.

                var modern = !(revitVersion > 0 && revitVersion < 2024) ;
                // Parsed as a script so top-level statements and globals such as doc parse as they
                // will when compiled.
                var tree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(kind: SourceCodeKind.Script));
                var root = tree.GetRoot();
                var rewriter = new Rewriter(modern);
                var newRoot = rewriter.Visit(root);
                // Returning the original instance when nothing changed lets the caller's ordinal
                // comparison see no repair and skip the retry compile.
                if (rewriter.Changed == false) { return source; }
                return newRoot.ToFullString();
            }
            catch { return source; }
        }

        private sealed class Rewriter : CSharpSyntaxRewriter
        {
            private readonly bool _modern;

            public bool Changed { get; private set; }

            public Rewriter(bool modern) : base(visitIntoStructuredTrivia: false)
            {
                _modern = modern;
            }

            public override Microsoft.CodeAnalysis.SyntaxNode VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
            {
                // Children are rewritten first, so nested accesses like
                // a.IntegerValue.IntegerValue are already handled before this node is checked.
                var res = (MemberAccessExpressionSyntax)base.VisitMemberAccessExpression(node);

                // .IntegerValue  ->  .Value on the modern API line
                if ( _modern ) {
                // This rename does not check the receiver's type, so any member named IntegerValue
                // is renamed on the modern line, not only ElementId's.
                if (res.Name is IdentifierNameSyntax id && id.Identifier.Text == "IntegerValue") {
                    Changed = true;
                    return res.WithName(SyntaxFactory.IdentifierName("Value").WithTriviaFrom(res.Name));
                }
                }
                // this.doc / this.uiDoc / this.app -> unqualified script globals
                var isThisGlobal = res.Expression is ThisExpressionSyntax && res.Name is IdentifierNameSyntax inm && IsScriptGlobal(inm.Identifier.Text);

                // Keeping the trivia of the whole access preserves the spacing and comments that
                // surrounded this.doc.
                var result = isThisGlobal ? SyntaxFactory.IdentifierName(((IdentifierNameSyntax) res.Name).Identifier.Text).WithTriviaFrom(res) : null;
                if (result != null) { Changed = true; return result; }

                return res;
            }
            // -- script globals ----------------------------------------------------------

            private static bool IsScriptGlobal(string name)
            {
                return name == "doc" || name == "uiDoc" || name == "app";
            }

            // -- a declaration such as `var doc = doc;` or `var doc = this.doc;` only
            // rebinds a script global and is dropped

            private static bool IsRedundantGlobalDecl(VariableDeclarationSyntax decl)
            {
                if (decl == null || decl.Variables.Count != 1) { return false; }
                var v = decl.Variables[0];
                var name = v.Identifier.Text;
                if (!IsScriptGlobal(name)) { return false; }
                var init = v.Initializer?.Value;
                if (init == null) { return false; }
                // Matches `doc = doc` and `doc = this.doc` only; a declaration with several
                // variables or another initializer is kept.
                if (init is IdentifierNameSyntax identInit && identInit.Identifier.Text == name) { return true; }
                if (init is MemberAccessExpressionSyntax access && access.Expression is ThisExpressionSyntax && access.Name is IdentifierNameSyntax accessInm && accessInm.Identifier.Text == name) { return true; }
                return false;
            }

            public override Microsoft.CodeAnalysis.SyntaxNode VisitFieldDeclaration(FieldDeclarationSyntax node)
            {
                // Returning null removes the whole declaration node; these would otherwise shadow
                // the script global of the same name.
                if (IsRedundantGlobalDecl(node?.Declaration))
                { Changed = true; return null; }
                return base.VisitFieldDeclaration(node);
            }

            public override Microsoft.CodeAnalysis.SyntaxNode VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node)
            {
                if (IsRedundantGlobalDecl(node?.Declaration))
                { Changed = true; return null; }
                return base.VisitLocalDeclarationStatement(node);
            }

            // -- new ElementId(<expr>) -> cast the argument to the integer type of
            // the target API line -------------------------------------------------


            public override Microsoft.CodeAnalysis.SyntaxNode VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
            {
                var res = (ObjectCreationExpressionSyntax)base.VisitObjectCreationExpression(node);

                // Only `new ElementId(x)` with a single argument.
                if (!IsElementIdType(res.Type)) { return res; }
                ArgumentListSyntax argList = res.ArgumentList;
                if (argList == null) { return res; }
                if (argList.Arguments.Count != 1) { return res; }
                ArgumentSyntax arg = argList.Arguments[0];
                ExpressionSyntax expr = arg.Expression;

                // Already cast to the target integer type: leave it.
                SyntaxKind intTarget = _modern ? SyntaxKind.LongKeyword : SyntaxKind.IntKeyword;

                // An existing cast to the target type is left alone, so running the rewriter twice
                // does not nest casts.
                if ( expr is CastExpressionSyntax existing && IsKeywordType(existing.Type, intTarget)) { return res; }
                var cast = SyntaxFactory.CastExpression(
                    SyntaxFactory.PredefinedType(SyntaxFactory.Token(intTarget)),
                    SyntaxFactory.ParenthesizedExpression(expr.WithoutTrivia()));
                var newArg = arg.WithExpression(cast);
                var newList = argList.WithArguments(SyntaxFactory.SingletonSeparatedList(newArg));
                Changed = true;
                return res.WithArgumentList(newList);
            }

            private static bool IsElementIdType(TypeSyntax type)
            {
                if (type is IdentifierNameSyntax id) { return id.Identifier.Text == "ElementId"; }
                if (type is QualifiedNameSyntax q) { return q.Right.Identifier.Text == "ElementId"; }
                return false;
            }

            private static bool IsKeywordType(TypeSyntax type, SyntaxKind keyword)
            {
                if (type is PredefinedTypeSyntax pre) { return pre.Keyword.IsKind(keyword); }
                // Also accepts Int64 or Int32 written as plain identifiers; System.Int64 written
                // as a qualified name does not match and gets a second cast.
                if (type is IdentifierNameSyntax id) { return id.Identifier.Text == (keyword == SyntaxKind.LongKeyword ? "Int64" : "Int32"); }
                return false;
            }
        }
    }
}
