/*
 * Unit checks that need no database or service. KCommEventArgs must read the result, message and
 * data out of a jalnofen reply envelope. PasswordPolicy must apply its length and character-class
 * rules and write the failed ones into strError.
 */
using System;
using LordaVel;
using TalriTec.Common;
using Xunit;

namespace LordaVel.Tests
{
    public class ParsingTests
    {
        [Fact]
        public void ParseResultReadsTheEnvelopeAndOnlyExactFalseFails()
        {
            var args = new KCommEventArgs();
            // "True" with a capital counts as success, and data is returned as the inner XML of
            // the data element.
            args.fnParseResult("<jalnofen><result>True</result><message>ok</message><data><x>1</x></data></jalnofen>");
            Assert.True(args.m_bResult);
            Assert.Equal("ok", args.m_strMessage);
            Assert.Equal("<x>1</x>", args.m_strResultData);

            args.fnParseResult("<jalnofen><result>false</result><message>no</message><data></data></jalnofen>");
            Assert.False(args.m_bResult);

            // A reply without a message element throws NullReferenceException rather than
            // returning a failure.
            Assert.Throws<NullReferenceException>(() => args.fnParseResult("<jalnofen><result>true</result><data/></jalnofen>"));
            Assert.Throws<System.Xml.XmlException>(() => args.fnParseResult("not xml"));
            // After a parse that throws, m_bResult reads false.
            Assert.False(args.m_bResult);
        }

        [Fact]
        public void PasswordPolicyChecksEachRuleAndAccumulatesTheMessage()
        {
            var policy = new PasswordPolicy();
            // A default policy only checks that the password has at least six characters.
            Assert.True(policy.IsValid("abcdef"));
            Assert.False(policy.IsValid("abc"));
            Assert.StartsWith("******* Password Policy Validation Failures ---> Password length should be minimum 6", policy.strError);

            policy = new PasswordPolicy
            {
                password_policy_upper_case_length = 1,
                password_policy_lower_case_length = 1,
                password_policy_numeric_length = 1,
                password_policy_non_alpha_numeric_length = 1,
            };
            Assert.True(policy.IsValid("Ab1!xyz"));
            // Several rules fail at once; the error text names each failed rule and leaves out
            // lower case, which the password satisfies.
            Assert.False(policy.IsValid("a.b_cde"));
            Assert.Contains("upper case", policy.strError);
            Assert.Contains("numeric characters", policy.strError);
            Assert.Contains("special characters", policy.strError);
            Assert.DoesNotContain("lower case", policy.strError);
        }
    }
}
