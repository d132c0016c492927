/*
 * Checks two rules on hand-built input. The first is that the API-failure check reports only the
 * expected failure, whether the console reporter or the window's ReportDetails runs it on the same
 * event row. The second is that an empty ControlFreezer goes through freeze, repeated clear and
 * unfreeze.
 */
using System.Data;
using System.Reflection;
using SQLLoginHelper.BrasaFen;
using SQLLoginHelper.Utils.Freezer;
using Xunit;

namespace Tests
{
    /// <summary>The rules that the diagnosis and the window rest on, each with its plain input.</summary>
    public class RuleTests
    {
        /// <summary>An event of session 52, with the security ring buffer as the read query returns it.</summary>
        private static DataRow Event(string ringBuffer)
        {
            var table = new DataTable();
            table.Columns.Add("RB_Error");
            table.Columns.Add("session_id", typeof(int));
            // Rows.Add returns the new row, which stays attached to a table holding both columns
            // the checks read; RB_Error is untyped, so it holds the XML as a string.
            return table.Rows.Add(ringBuffer, 52);
        }

        [Fact]
        public void OnlyTheWindowsApiFailuresOfTheLoginsOwnSessionAreReported()
        {
            // Session 52's own failure, another session's failure and one of an API outside the list.
            DataRow failure = Event("<root>" +
                "<row SPID=\"52\" APIName=\"NetValidatePasswordPolicy\" CallingAPIName=\"CAPIPwdPolicyManager::ValidatePwdForLogin\" ErrorCode=\"0xA8E\"/>" +
                "<row SPID=\"53\" APIName=\"NetValidatePasswordPolicy\" CallingAPIName=\"CAPIPwdPolicyManager::ValidatePwdForLogin\" ErrorCode=\"0x8C2\"/>" +
                "<row SPID=\"60\" APIName=\"AcceptSecurityContext\" CallingAPIName=\"CSECAuthenticate::AuthenticateLoginIdentity\" ErrorCode=\"0x8009030C\"/>" +
                "</root>");
            var console = new global::BrasaFen.Reporting();
            global::BrasaFen.AnalyseErrors.CheckAPIFailures(failure, console, true);
            var window = new ReportDetails();
            AnalyseErrors.CheckApiFailures(failure, window, true);

            // The console text is read from the non-public Content field by reflection, so
            // renaming that field fails this test at run time rather than at compile time.
            string printed = typeof(global::BrasaFen.Reporting).GetField("Content", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(console).ToString();
            foreach (string report in new[] { printed, window.GetContent() })
            {
                Assert.Contains("0xA8E", report);
                Assert.DoesNotContain("0x8C2", report);
                Assert.DoesNotContain("AcceptSecurityContext", report);
            }
        }

        [Fact]
        public void AFreezerWithoutItemsFreezesUnfreezesAndClears()
        {
            var freezer = new ControlFreezer();
            bool unfreezed = false;
            freezer.OnUnfreezed += (sender, e) => unfreezed = true;

            freezer.Freeze();
            Assert.True(freezer.IsFreezed);
            freezer.Clear();
            // The second Clear shows that clearing an already empty freezer while it is frozen
            // throws nothing.
            freezer.Clear();
            freezer.Unfreeze();

            Assert.False(freezer.IsFreezed);
            // The handler only sets the captured flag, so this proves OnUnfreezed was raised
            // somewhere in the sequence even with no items.
            Assert.True(unfreezed);
        }
    }
}
