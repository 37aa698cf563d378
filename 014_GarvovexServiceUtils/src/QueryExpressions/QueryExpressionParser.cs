/*
 * Turns text filters into LINQ expression trees over one parameter of type T, and turns order-by
 * text into a single property access. ParseExpression parses each outermost parenthesized group
 * recursively and swaps it for an "@n" placeholder. SplitConditionalExpression cuts the remaining
 * text into words and quoted strings. ParseConditionalExpression folds the And/Or chain, and
 * CreateComparisonExpression builds each three-word comparison from properties, constants or
 * nested Enumerable.Any calls. All levels of one parse share a dictionary from placeholder names
 * to finished subexpressions, and ToLambda later wraps a parsed body in a Func<T, result> using
 * the parameter found inside it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators;
using Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators;

namespace Garvovex.ServiceUtils.QueryExpressions
{
    /// <summary>
    /// Holds no fields; each public call starts from a fresh parameter and, for filters, a fresh
    /// placeholder dictionary.
    /// </summary>
    public class QueryExpressionParser : IQueryExpressionParser
    {
        /// <summary>
        /// Returns null for a null filter; an empty one throws. The result is a bare body rather
        /// than a lambda, so pass it to ToLambda&lt;T&gt; to get something that can be compiled.
        /// </summary>
        public Expression FromFilter<T>(string filter)
        {
            return filter == null ? null :
                ParseExpression(Expression.Parameter(typeof(T)), new Dictionary<string, Expression>(), filter);
        }
        public Expression FromOrderBy<T>(string orderBy, out Type propertyType)
        {
            // An out parameter must be assigned on every path, and the null branch below does not
            // assign it.
            propertyType = null;
            // The text is matched as one property name, ignoring case; a dotted path does not
            // resolve. If no property matches, both the result and propertyType are null.
            return orderBy == null ? null :
                CreatePropertyExpression(Expression.Parameter(typeof(T)), orderBy, out propertyType);
        }
        public LambdaExpression ToLambda<T>(Expression expression)
        {
            // Lambdas are returned unchanged, so a body is wrapped only once.
            if (expression == null)
                return null;
            if (expression is LambdaExpression lambdaExpression)
                return lambdaExpression;
            // The lambda must reuse the very ParameterExpression the body refers to; a new one of
            // the same type would leave the body's parameter unbound, and compiling would fail.
            var parameterExpression = FindParameterExpressions(typeof(T), expression);
            // The delegate type is built from the body's own type, e.g. Func<T, bool> for a
            // comparison body.
            return Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(T), expression.Type), expression, parameterExpression);
        }
        /// <summary>
        /// Distinct is needed because the same parameter turns up once per property reference. A
        /// body with no parameter, such as a bare constant, gets a fresh one so the lambda still
        /// takes a T.
        /// </summary>
        private static IEnumerable<ParameterExpression> FindParameterExpressions(Type parameterType, Expression expression)
        {
            var lambdaExpression = expression as LambdaExpression;
            expression = lambdaExpression != null ? lambdaExpression.Body : expression;
            var result = FindParameterExpressions(expression).Distinct().ToList();
            if (!result.Any())
                result.Add(Expression.Parameter(parameterType));
            return result;
        }
        /// <summary>
        /// Walks the tree depth-first. Node kinds without a case, such as constants and the
        /// predicate lambdas passed to Any, yield nothing, so their inner parameters are never
        /// collected. A null child, like the target of a static member, also matches no case.
        /// </summary>
        private static IEnumerable<ParameterExpression> FindParameterExpressions(Expression expression)
        {
            switch (expression)
            {
                case ParameterExpression parameterExpression:
                    yield return parameterExpression;
                    break;
                case MemberExpression memberExpression:
                    foreach (var item in FindParameterExpressions(memberExpression.Expression))
                        yield return item;
                    break;
                case UnaryExpression unaryExpression:
                    foreach (var item in FindParameterExpressions(unaryExpression.Operand))
                        yield return item;
                    break;
                case BinaryExpression binaryExpression:
                    foreach (var item in FindParameterExpressions(binaryExpression.Left))
                        yield return item;
                    foreach (var item in FindParameterExpressions(binaryExpression.Right))
                        yield return item;
                    break;
                case MethodCallExpression methodCallExpression:
                    foreach (var item in FindParameterExpressions(methodCallExpression.Object))
                        yield return item;
                    foreach (var argument in methodCallExpression.Arguments)
                    {
                        foreach (var item in FindParameterExpressions(argument))
                            yield return item;
                    }
                    break;
                case IndexExpression indexerExpression:
                    // Takes the indexed object to be the parameter itself and does not look at the
                    // index arguments.
                    yield return (ParameterExpression)indexerExpression.Object;
                    break;
                case ConditionalExpression conditionalExpression:
                    foreach (var item in FindParameterExpressions(conditionalExpression.Test))
                        yield return item;
                    foreach (var item in FindParameterExpressions(conditionalExpression.IfTrue))
                        yield return item;
                    foreach (var item in FindParameterExpressions(conditionalExpression.IfFalse))
                        yield return item;
                    break;
            }
        }
        /// <summary>
        /// A quote is escaped when an odd number of backslashes directly precede it: x\'y counts
        /// one and is escaped, x\\'y counts two and is not. The loop stops before position 0, so a
        /// backslash there is never counted.
        /// </summary>
        private static bool IsEmbeddedQuote(string expression, int idx)
        {
            var escapeCounter = 0;
            for (var i = idx - 1; i > 0 && expression[i] == '\\'; i--)
            {
                escapeCounter++;
            }
            return escapeCounter % 2 == 1;
        }
        /// <summary>
        /// Splits on spaces but keeps each single-quoted string, quotes included, as one word with
        /// its inner spaces.
        /// </summary>
        private static IEnumerable<string> SplitConditionalExpression(string expr)
        {
            expr = expr.Trim();
            // Holds a space outside a quoted string and a quote inside one.
            var token = ' ';
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < expr.Length; i++)
            {
                switch (expr[i])
                {
                    case ' ':
                        // Spaces met with an empty buffer are dropped, so leading and repeated
                        // spaces make no empty words.
                        if (stringBuilder.Length != 0)
                        {
                            if (token == ' ')
                            {
                                yield return stringBuilder.ToString();
                                stringBuilder.Clear();
                                continue;
                            }
                            stringBuilder.Append(expr[i]);
                        }
                        break;
                    case '\'':
                        stringBuilder.Append(expr[i]);

                        // A quote that starts a word opens a string.
                        if (stringBuilder.Length == 1)
                        {
                            token = '\'';
                            break;
                        }
                        // A closing quote must end its word: a quote inside a plain word (ab'c) or
                        // one followed by more text ('a'b) throws.
                        if (token == ' ' || (i < expr.Length - 1 && expr[i + 1] != ' '))
                        {
                            throw new InvalidExpressionException("Parse failed:" + expr);
                        }

                        // 'a b' is returned as the word 'a b' with both quotes.
                        yield return stringBuilder.ToString();
                        stringBuilder.Clear();
                        token = ' ';
                        break;
                    case '\\':
                        // A backslash before a backslash or a quote adds that next character as
                        // plain text, skipping the quote handling, so 'it\'s' yields 'it's'.
                        // Before any other character the backslash is dropped.
                        if (expr[i + 1] == '\\' || expr[i + 1] == '\'')
                        {
                            stringBuilder.Append(expr[i + 1]);
                            i++;
                        }
                        break;
                    default:
                        stringBuilder.Append(expr[i]);
                        break;
                }
            }

            // Emits the last word, which has no trailing space.
            if (stringBuilder.Length > 0)
                yield return stringBuilder.ToString();
        }

        /// <summary>
        /// Rebuilds the words as space-separated text, only for exception messages.
        /// </summary>
        private static string ExpressionEntriesToString(IEnumerable<string> comparisonExpressionEntries)
        {
            return comparisonExpressionEntries.Aggregate(string.Empty, 
                (x, y) => $"{x} {y}").Trim();
        }

        private static bool IsOperator<T>(string op, T @operator) where T : struct
        {
            // Compares the enum value's name ignoring case, so "and" and "AND" both match
            // ConditionalOperator.And.
            return @operator.ToString().Equals(op, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Parses all parenthesized groups first, then the flat remainder, which then holds only
        /// words, quoted strings and placeholders.
        /// </summary>
        private static Expression ParseExpression(ParameterExpression parameter,
            IDictionary<string, Expression> expressions, string expr)
        {
            if (string.IsNullOrEmpty(expr))
                throw new InvalidExpressionException("Empty expression");

            var exprOriginal = expr;
            var rescan = true;
            // Toggled by each unescaped quote so that parentheses inside quoted strings are
            // ignored.
            var embeddedString = false;
            var parenthesisStack = new Stack<int>();

            while (rescan)
            {
                rescan = false;
                for (var i = 0; i < expr.Length; i++)
                {
                    if (expr[i] == '\'')
                    {
                        if (!IsEmbeddedQuote(expr, i))
                        {
                            embeddedString = !embeddedString;
                        }
                    }
                    else
                    {
                        if (expr[i] == '(' && !embeddedString)
                        {
                            parenthesisStack.Push(i);
                        }
                        else if (expr[i] == ')' && !embeddedString)
                        {
                            if (parenthesisStack.Count == 0)
                            {
                                throw new InvalidExpressionException("Parentheses mismatch: " + exprOriginal);
                            }
                            var parenthesisIndex = parenthesisStack.Pop();
                            // Only the outermost group is cut out here; nested groups inside it
                            // are handled by the recursive call on its inner text.
                            if (parenthesisStack.Count == 0)
                            {
                                var parenthesisSubexpr = expr.Substring(parenthesisIndex + 1, i - parenthesisIndex - 1);
                                Expression subexpr = ParseExpression(parameter, expressions, parenthesisSubexpr);
                                // The name comes from the dictionary's size, which only grows and
                                // is shared by every recursion level, so names never repeat within
                                // one parse.
                                var placeholder = "@" + expressions.Count;
                                expressions.Add(placeholder, subexpr);
                                // For example "(A op 1) and B op 2" becomes "@0 and B op 2".
                                expr = (parenthesisIndex > 0 ? expr.Substring(0, parenthesisIndex) : string.Empty) +
                                       placeholder +
                                       (i < expr.Length - 1 ? expr.Substring(i + 1) : string.Empty);
                                // The text changed length, so earlier indexes are stale and the
                                // scan restarts. At this point the stack is empty and
                                // embeddedString is false, so reusing them across rescans is
                                // consistent.
                                rescan = true;
                                break;
                            }
                        }
                    }
                }
            }
            // An opening parenthesis was never closed.
            if (parenthesisStack.Count > 0)
            {
                throw new InvalidExpressionException("Parentheses uneven: " + exprOriginal);
            }
            var expressionEntries = SplitConditionalExpression(expr).ToList();
            return ParseConditionalExpression(parameter, expressions, expressionEntries);
        }
        
        /// <summary>
        /// Splits the words into comparison groups around conditional operators, then reduces the
        /// chain to one expression.
        /// </summary>
        private static Expression ParseConditionalExpression(ParameterExpression parameter, 
            IDictionary<string, Expression> expressions,
            IList<string> expressionEntries)
        {
            // Alternates word groups (List<string>) and operator words: group, operator, group,
            // and so on.
            var list = new List<object>();
            var comparisonExpressionEntries = new List<string>();
            foreach (var entry in expressionEntries)
            {
                if (ConditionalOperatorHelper.IsConditionalOperator(entry))
                {
                    // A leading operator or two operators in a row leave an empty group here,
                    // which later fails the three-element check.
                    list.Add(comparisonExpressionEntries.ToList());
                    list.Add(entry);
                    comparisonExpressionEntries.Clear();
                }
                else
                {
                    comparisonExpressionEntries.Add(entry);
                }
            }

            if (comparisonExpressionEntries.Count > 0)
                list.Add(comparisonExpressionEntries.ToList());

            // n groups need n-1 operators, so the count must be odd. A trailing operator makes it
            // even, and whitespace-only input gives zero; both throw.
            if (list.Count % 2 != 1)
                throw new InvalidExpressionException(
                    "Invalid conditional expression: " + ExpressionEntriesToString(expressionEntries));

            // Every And is reduced before any Or, giving And the higher precedence.
            var conditionalOperators = new[]
            {
                ConditionalOperator.And,
                ConditionalOperator.Or
            };
            var opIndex = 0;
            while (opIndex < conditionalOperators.Length)
            {
                // The last occurrence is taken first, so "a and b and c" groups as a and (b and
                // c).
                var listIndex =
                    list.FindLastIndex(
                        x => x is string @operator && IsOperator(@operator, conditionalOperators[opIndex]));
                if (listIndex == -1)
                {
                    opIndex++;
                    continue;
                }

                // An operator must sit at an odd index, between two groups.
                if (listIndex % 2 != 1)
                    throw new InvalidExpressionException(
                        "Invalid conditional subexpression: " + ExpressionEntriesToString(expressionEntries));
                var left = CreateComparisonExpression(parameter, expressions, (List<string>) list[listIndex - 1]);
                var right = CreateComparisonExpression(parameter, expressions, (List<string>) list[listIndex + 1]);
                // For "A op 1 or B op 2 and C op 3" the And is reduced first into @k, leaving [A
                // op 1], or, [@k], and the Or is then reduced into @k+1.
                var result = ConditionalOperatorHelper.GetConditionalOperator((string) list[listIndex]).Apply(left, right);
                var placeholder = "@" + expressions.Count;
                expressions.Add(placeholder, result);
                // Three entries collapse into one placeholder group, which
                // CreateComparisonExpression resolves back through the dictionary.
                list[listIndex] = new List<string> {placeholder};
                list.RemoveAt(listIndex + 1);
                list.RemoveAt(listIndex - 1);
            }

            // Only one group is left once every operator is reduced.
            return CreateComparisonExpression(parameter, expressions, (List<string>) list[0]);
        }
        private static Expression CreateComparisonExpression(ParameterExpression parameter,
            IDictionary<string, Expression> expressions,
            IList<string> comparisonExpressionEntries)
        {
            // A lone placeholder is a group or conditional result that was already parsed.
            if (comparisonExpressionEntries.Count == 1 &&
                comparisonExpressionEntries[0].StartsWith("@", StringComparison.CurrentCulture))
                return expressions[comparisonExpressionEntries[0]];

            // Otherwise the group must be exactly left, operator, right.
            if (comparisonExpressionEntries.Count != 3)
                throw new InvalidExpressionException(
                    "Comparison not three elements: " + ExpressionEntriesToString(comparisonExpressionEntries));

            if (!ComparisonOperatorHelper.IsComparisonOperator(comparisonExpressionEntries[1]))
                throw new InvalidExpressionException(
                    "Unsupported comparison operator: " + ExpressionEntriesToString(comparisonExpressionEntries));

            // Each side is tried as a property name ignoring case; a side that is not a property
            // gets its type from the other side and becomes a constant.
            var leftExpression = CreatePropertyExpression(parameter, comparisonExpressionEntries[0], out var leftType);
            var rightExpression = CreatePropertyExpression(parameter, comparisonExpressionEntries[2], out var rightType);

            if (leftType != null && rightType != null && leftType != rightType)
            {
                throw new InvalidExpressionException($"Property type mismatch. Left:{leftType.FullName}. Right: {rightType.FullName}.");
            }

            // Taken when the left word is not itself a property but its dotted path reaches a
            // collection. The right side, if not a property, becomes a constant typed by the
            // collection element or leaf property.
            if (leftExpression == null && ShouldCreateAnyExpression(parameter.Type, comparisonExpressionEntries[0]))
            {
                return CreateAnyExpression(parameter, comparisonExpressionEntries,
                    type => rightExpression ?? ConstantExpressionsFactory.CreateConstantExpression(comparisonExpressionEntries[2], type));
            }

            if (leftExpression == null)
            {
                // For example, "30 op Age" turns 30 into a constant of Age's type.
                leftExpression = ConstantExpressionsFactory.CreateConstantExpression(comparisonExpressionEntries[0], rightType);
            }

            var @operator = ComparisonOperatorHelper.GetComparisonOperator(comparisonExpressionEntries[1]);

            if (rightExpression == null)
            {
                rightExpression = ConstantExpressionsFactory.CreateConstantExpression(
                    comparisonExpressionEntries[2], leftType);
            }

            return @operator.Apply(leftExpression, rightExpression);
        }

        /// <summary>
        /// Walks the dotted path with case-sensitive lookup, unlike CreatePropertyExpression, and
        /// returns true at the first segment typed as a collection. It returns false when a segment
        /// is not found or the path holds no collection.
        /// </summary>
        private static bool ShouldCreateAnyExpression(Type sourceType, string propertyIdentifier)
        {
            var parts = propertyIdentifier.Split('.');
            foreach (var name in parts)
            {
                var property = sourceType.IsInterface ? GetInterfacesProperty(sourceType, name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) : sourceType.GetProperty(name);
                if (property == null)
                    return false;
                var type = property.PropertyType;
                // String is excluded because it implements IEnumerable of char.
                if (type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type))
                    return true;
                sourceType = type;
            }
            return false;
        }

        private static Expression CreateAnyExpression(Expression parameter,
            IList<string> comparisonExpressionEntries, Func<Type, Expression> right)
        {
            var op = ComparisonOperatorHelper.GetComparisonOperator(comparisonExpressionEntries[1]);
            return CreateAnyExpression(parameter, comparisonExpressionEntries[0].Split('.'), op, right);
        }

        /// <summary>
        /// Consumes one path segment per call, wrapping each collection segment in an Any call over
        /// its elements.
        /// </summary>
        private static Expression CreateAnyExpression(Expression source, string[] parts,
            ComparisonOperator op, Func<Type, Expression> right)
        {
            var target = parts.First();
            var property = source.Type.IsInterface ? GetInterfacesProperty(source.Type, target, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) : source.Type.GetProperty(target);
            var type = property.PropertyType;
            if (type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type))
            {
                // The element type is the array's element type, or else the first generic
                // argument. Any other non-generic collection has none, so First throws.
                var innerType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().First();
                var innerParameter = Expression.Parameter(innerType);
                // The two-parameter Any overload is the one taking a predicate; it is then made
                // generic on the element type.
                var anyMethodInfo = typeof(Enumerable)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Where(f => f.Name == "Any")
                    .Where(f => f.GetParameters().Length == 2)
                    .Single();
                anyMethodInfo = anyMethodInfo.MakeGenericMethod(innerType);

                // If the collection is the last segment, each element is compared directly;
                // otherwise the rest of the path continues from the element.
                var innerPart = parts.Length == 1 ?
                    op.Apply(innerParameter, right(innerType)) :
                    CreateAnyExpression(innerParameter, parts.Skip(1).ToArray(), op, right);
                // For a Customer, "Orders.Lines.Price op 10" gives c.Orders.Any(o => o.Lines.Any(l
                // => l.Price op 10)).
                return Expression.Call(anyMethodInfo,
                        Expression.Property(source, property),
                        Expression.Lambda(innerPart, innerParameter));
            }
            // A plain segment is compared directly if it is last. Otherwise its value becomes the
            // source for the next segment. The right side is built for the leaf's own type.
            return parts.Length == 1 ?
                op.Apply(GetMemberAccessExpression(source, property), right(property.PropertyType)) :
                CreateAnyExpression(Expression.Property(source, property), parts.Skip(1).ToArray(), op, right);
        }

        /// <summary>
        /// Matches public static or instance properties ignoring case, so "age" finds Age;
        /// propertyType is null when nothing matches.
        /// </summary>
        private static Expression CreatePropertyExpression(Expression parameter, string propertyName, out Type propertyType)
        {
            var property = parameter.Type.IsInterface ? GetInterfacesProperty(parameter.Type, propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase) : parameter.Type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var expression = GetMemberAccessExpression(parameter, property);
            propertyType = expression is UnaryExpression unaryExpression ? unaryExpression.Operand.Type : expression?.Type;
            return expression;
        }

        /// <summary>
        /// Type.GetProperty on an interface does not search its base interfaces, so the type itself
        /// and then each inherited interface is tried, and the first match is used.
        /// </summary>
        private static PropertyInfo GetInterfacesProperty(Type implementingType, string propertyName, BindingFlags bindingAttr)
        {
            return new[] { implementingType }
                .Union(implementingType.GetInterfaces())
                .Select(type => type.GetProperty(propertyName, bindingAttr))
                .FirstOrDefault(property => property != null);
        }

        private static Expression GetMemberAccessExpression(Expression parameter, PropertyInfo property)
        {
            // Returns null rather than throwing, so callers can treat the word as a constant.
            return property == null ? null : Expression.MakeMemberAccess(parameter, property);
        }
    }
}
