using System.Linq.Expressions;

namespace Jalnovik.Extensions.Http;

public static class PathExtractionUtils
{
    // Helper method to extract property paths
    public static List<string> GetPropertyPaths<T>(Expression<Func<T, object>> expression)
    {
        // A new visitor per call, so paths from different expressions never mix.
        var visitor = new PropertyPathExtractorVisitor();
        visitor.Visit(expression.Body);
        return visitor.PropertyPaths;
    }

    // Visitor class to extract property paths with support for nested IgnoreMember calls
    class PropertyPathExtractorVisitor: ExpressionVisitor
    {
        public List<string> PropertyPaths { get; } = new();

        /// <summary>
        /// Recognised calls are handled here without calling the base visitor, so their arguments
        /// are not walked twice.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            // Process all instances of IgnoreMember
            if (IsIgnoreMemberMethod(node))
            {
                ProcessIgnoreMemberMethod(node);
            }
            else if (IsSelectMethod(node))
            {
                ProcessSelectMethod(node);
            }
            else
            {
                // Continue visiting other parts of the expression tree
                base.VisitMethodCall(node);
            }

            return node;
        }

        /// <summary>
        /// Matching only by name means any method called IgnoreMember, from any type, is treated as
        /// a marker.
        /// </summary>
        private bool IsIgnoreMemberMethod(MethodCallExpression node)
        {
            // Check if this is an IgnoreMember call - all overloads
            return node.Method.Name == "IgnoreMember";
        }

        private bool IsSelectMethod(MethodCallExpression node)
        {
            return node.Method.Name == "Select";
        }

        private void ProcessIgnoreMemberMethod(MethodCallExpression node)
        {
            // Extract instance (collection or parent object)
            Expression? instanceExpression = node.Object;

            // Handle case where IgnoreMember is called as static extension method
            if (instanceExpression == null && node.Arguments.Count > 0)
            {
                // Extension methods compile to static calls, so the receiver sits in the first
                // argument rather than in Object.
                instanceExpression = node.Arguments[0];
            }

            // Extract parameter expression (the lambda)
            LambdaExpression? propertyLambda = null;

            // Find the member selection lambda expression
            foreach (var arg in node.Arguments)
            {
                // The first lambda found wins; a lambda passed as a quoted expression arrives
                // wrapped in a Quote unary node.
                if (arg is LambdaExpression lambda)
                {
                    propertyLambda = lambda;
                    break;
                }
                else if (arg is UnaryExpression unary && unary.Operand is LambdaExpression lambdaOperand)
                {
                    propertyLambda = lambdaOperand;
                    break;
                }
            }

            // Example: x.Items.IgnoreMember(i => i.Price) yields parent "Items" and member
            // "Price", giving "Items.Price".
            if (instanceExpression != null && propertyLambda != null)
            {
                // Get the parent path (could be nested)
                string parentPath = GetExpressionPath(instanceExpression);

                // Get the property being ignored
                string propertyPath = GetExpressionPath(propertyLambda.Body);

                // Build the complete path for the ignored property
                string ignoredPath = string.IsNullOrEmpty(parentPath)
                    ? propertyPath
                    : $"{parentPath}.{propertyPath}";

                // Add to our list
                PropertyPaths.Add(ignoredPath);

                // Keep visiting to handle nested calls
                Visit(instanceExpression);
            }
            else
            {
                base.VisitMethodCall(node);
            }
        }

        private void ProcessSelectMethod(MethodCallExpression node)
        {
            // Extract instance (collection or parent object)
            Expression? instanceExpression = node.Object;

            // Handle case where Select is called as static extension method
            if (instanceExpression == null && node.Arguments.Count > 0)
            {
                instanceExpression = node.Arguments[0];
            }

            // Extract parameter expression (the lambda)
            LambdaExpression? selectLambda = null;

            // Find the member selection lambda expression
            foreach (var arg in node.Arguments)
            {
                if (arg is LambdaExpression lambda)
                {
                    selectLambda = lambda;
                    break;
                }
                else if (arg is UnaryExpression unary && unary.Operand is LambdaExpression lambdaOperand)
                {
                    selectLambda = lambdaOperand;
                    break;
                }
            }

            if (instanceExpression != null && selectLambda != null)
            {
                // Get the parent path (could be nested)
                string parentPath = GetExpressionPath(instanceExpression);

                // Process the select lambda body to find IgnoreMember calls
                var nestedVisitor = new PropertyPathExtractorVisitor();
                // The Select body is visited separately so its paths are relative to the element,
                // then prefixed with the collection path.
                nestedVisitor.Visit(selectLambda.Body);

                // Merge the nested paths with the parent path
                foreach (var path in nestedVisitor.PropertyPaths)
                {
                    string fullPath = string.IsNullOrEmpty(parentPath)
                        ? path
                        : $"{parentPath}.{path}";
                    PropertyPaths.Add(fullPath);
                }

                // Keep visiting to handle other nested calls
                Visit(instanceExpression);
            }
            else
            {
                base.VisitMethodCall(node);
            }
        }

        /// <summary>
        /// Walks from the outermost member inward, collecting names, then reverses them; a.B.C
        /// gives "B.C" because the parameter adds nothing.
        /// </summary>
        private string GetExpressionPath(Expression? expression)
        {
            var path = new List<string>();

            while (expression != null)
            {
                if (expression is MemberExpression memberExpr)
                {
                    path.Add(memberExpr.Member.Name);
                    expression = memberExpr.Expression;
                }
                else if (expression is MethodCallExpression methodCall)
                {
                    // If this is another method call (like a nested IgnoreMember), 
                    // continue with its instance expression
                    if (IsIgnoreMemberMethod(methodCall) || IsSelectMethod(methodCall))
                    {
                        // Steps through marker and Select calls to their receiver, so chained
                        // ignores share the same parent path.
                        expression = methodCall.Object ?? (methodCall.Arguments.Count > 0 ? methodCall.Arguments[0] : null);
                    }
                    else
                    {
                        break; // Other method calls
                    }
                }
                else if (expression is UnaryExpression unaryExpr && unaryExpr.NodeType == ExpressionType.Convert)
                {
                    // Boxing conversions to object are skipped so value-type members still produce
                    // their name.
                    expression = unaryExpr.Operand;
                }
                else if (expression is ParameterExpression)
                {
                    // We've reached the lambda parameter, stop here
                    break;
                }
                else
                {
                    break; // Unknown expression type
                }
            }

            path.Reverse();
            return string.Join(".", path);
        }
    }
}
