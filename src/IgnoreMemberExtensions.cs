using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Jalnovik.Extensions.Http;

public static partial class IgnoreMemberExtensions
{
    /// <summary>
    /// Matches bracketed indices such as "[0]" or "[12]" so they can be stripped from paths.
    /// </summary>
    [GeneratedRegex(@"\[\d+\]")]
    public static partial Regex RemoveIndicesRegex();

    // Extension for nested properties
    public static Expression<Func<T, object>> IgnoreMember<T>(
        this Expression<Func<T, object>> expression,
        Expression<Func<T, object>> nested)
    {
        // Reuses the outer lambda's parameter so the combined body and lambda refer to the same
        // parameter node.
        var parameter = expression.Parameters[0];

        // Properly nest the member access: boxing conversions to object are stepped through, and
        // the nested member is looked up by name on the outer member's type
        var nestedMemberAccess = Expression.PropertyOrField(
            expression.Body is UnaryExpression { NodeType: ExpressionType.Convert } outer ? outer.Operand : expression.Body,
            ((MemberExpression)(nested.Body is UnaryExpression { NodeType: ExpressionType.Convert } inner ? inner.Operand : nested.Body)).Member.Name);

        return Expression.Lambda<Func<T, object>>(Expression.Convert(nestedMemberAccess, typeof(object)), parameter);
    }

    public static Expression<Func<TCollection, object>> IgnoreMember<TCollection, TMember>(
        this IEnumerable<TCollection> collection,
        Expression<Func<TCollection, TMember>> member)
    {
        // Convert the member selection to an object type
        var convertExpr = Expression.Convert(member.Body, typeof(object));
        return Expression.Lambda<Func<TCollection, object>>(convertExpr, member.Parameters);
    }

    /// <summary>
    /// Returns its argument unchanged; it exists to appear inside expression trees, where the
    /// visitor recognises it by name.
    /// </summary>
    public static T IgnoreMember<T, TProperty>(this T obj, Expression<Func<T, TProperty>> expression)
    {
        // This method serves as a marker method in expressions
        return obj;
    }
}
