using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Installer.InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    public static class MethodHandlerTarget
    {
        public static string Join(string first, int count) { return first + count; }

        public static object Fail() { throw new InvalidOperationException("inner"); }
    }

    public class SetupHelpersTests
    {
        [Fact]
        public void ExpressionBuilderEvaluatesASetupXmlCondition()
        {
            XElement condition = XElement.Parse(
                "<ConditionTrue><Expression><Or>" +
                "<And><globalProperty Name='globalSetupType' Value='Primary|Standalone'/><Not><globalProperty Name='globalAction' Value='Modify'/></Not></And>" +
                "<globalProperty Name='globalSqlType' Value='Express'/>" +
                "</Or></Expression></ConditionTrue>");
            Func<Dictionary<string, string>, bool> evaluate = values => Expression.Lambda<Func<bool>>(
                new ExpressionBuilder(values).CreateFromXElement(condition.Elements().First().Elements().First())).Compile().Invoke();

            Assert.True(ExpressionBuilder.IsExpression(condition));
            Assert.False(ExpressionBuilder.IsExpression(XElement.Parse("<ConditionTrue><globalSetupType>Primary</globalSetupType></ConditionTrue>")));
            Assert.True(evaluate(new Dictionary<string, string> { { "globalSetupType", "AppServer|standalone" }, { "globalAction", "Install" } }));
            Assert.False(evaluate(new Dictionary<string, string> { { "globalSetupType", "Standalone" }, { "globalAction", "Modify" } }));
            Assert.True(evaluate(new Dictionary<string, string> { { "globalSqlType", "Express" } }));
        }

        [Fact]
        public void MethodHandlerCallsAStaticMethodByNameWithNamedArguments()
        {
            const string type = "Installer.Tests.MethodHandlerTarget";
            var args = new Dictionary<string, object> { { "count", 3 }, { "first", "x" } };

            Assert.Equal("x3", MethodHandler.RunStaticMethod("Installer.Tests", type, "Join", args));
            Assert.Throws<MissingMethodException>(() => MethodHandler.RunStaticMethod("Installer.Tests", type, "Join", new Dictionary<string, object> { { "first", "x" } }));
            Assert.Equal("inner", Assert.Throws<InvalidOperationException>(() => MethodHandler.RunStaticMethod("Installer.Tests", type, "Fail", null)).Message);
        }
    }
}
