using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace Installer.InstallTools.Utility
{
    /// <summary>
    /// Builds the bool expression of a Setup.xml page condition in expression form:
    /// <code>
    /// &lt;ConditionTrue&gt;
    ///   &lt;Expression&gt;
    ///     &lt;Or&gt;
    ///       &lt;globalProperty Name="globalSetupType" Value="Primary|Standalone"/&gt;
    ///       &lt;Not&gt;&lt;globalProperty Name="globalAction" Value="Modify"/&gt;&lt;/Not&gt;
    ///     &lt;/Or&gt;
    ///   &lt;/Expression&gt;
    /// &lt;/ConditionTrue&gt;
    /// </code>
    /// The element under the condition's first child is the expression: And, Or (of any number of
    /// children), Not (of one) and globalProperty leaves. A leaf is true when one of the '|' items
    /// of Value equals, ignoring case, one of the '|' items of the named property's value.
    /// </summary>
    public class ExpressionBuilder
    {
        private readonly Dictionary<string, string> _values;

        /// <param name="values">The property values the leaves test, by property name.</param>
        public ExpressionBuilder(Dictionary<string, string> values)
        {
            _values = values;
        }

        /// <summary>
        /// True when the condition is in expression form: its first child holds elements, where the
        /// plain form's children are &lt;propertyName&gt;values&lt;/propertyName&gt; leaves.
        /// </summary>
        public static bool IsExpression(XElement condition)
        {
            XElement first = condition.Elements().FirstOrDefault();
            return first != null && first.HasElements;
        }

        public Expression CreateFromXElement(XElement node)
        {
            switch (node.Name.LocalName)
            {
                case "And":
                    return node.Elements().Select(CreateFromXElement).Aggregate(Expression.AndAlso);
                case "Or":
                    return node.Elements().Select(CreateFromXElement).Aggregate(Expression.OrElse);
                case "Not":
                    return Expression.Not(CreateFromXElement(node.Elements().Single()));
                case Constants.GlobalPropertyElementName:
                    return Expression.Constant(Matches(
                        (string)node.Attribute(Constants.NameAttributeName),
                        (string)node.Attribute(Constants.ValueAttributeName) ?? string.Empty));
                default:
                    throw new NotSupportedException("Unknown condition expression element: " + node.Name);
            }
        }

        private bool Matches(string name, string checkValues)
        {
            string value;
            if (name == null || !_values.TryGetValue(name, out value) || value == null)
            {
                return false;
            }
            string[] items = value.Split(Constants.PipeSeparatorCharacter).Select(s => s.Trim()).ToArray();
            return checkValues.Split(Constants.PipeSeparatorCharacter).Any(s => items.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase));
        }
    }
}
