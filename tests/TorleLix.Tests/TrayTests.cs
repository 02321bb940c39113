/*
 * Tests how the tray turns agent status into an icon badge and tooltip text. Describe takes a
 * snapshot, or null when the agent cannot be reached, and must apply faults in the precedence
 * order of Faults. Snapshot builds each case so it also carries every lower fault, proving the
 * higher one wins. The private static Tooltip on the tray's Program class is reached by reflection
 * to check how the hover text is cut.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TorleLix.Core;
using TorleLix.Tray;
using Xunit;

namespace TorleLix.Tests
{
    public class TrayTests
    {
        // Highest precedence first; a snapshot for one situation also carries every fault after it.
        private static readonly string[] Faults = { "unpaired", "revoked", "server down", "company failing", "working" };

        [Theory]
        [InlineData("agent down", "Offline", "در دسترس نیست")]
        [InlineData("unpaired", "Warning", "متصل نشده")]
        [InlineData("revoked", "Warning", "لغو شده")]
        [InlineData("server down", "Offline", "سرور")]
        [InlineData("company failing", "Warning", "حسابداری البرز")]
        [InlineData("working", "Busy", "ارسال فاکتورها")]
        [InlineData("all well", "Online", "درست")]
        public void DescribeFollowsThePrecedence(string situation, string badge, string tooltipPart)
        {
            var state = TrayIcons.Describe(Snapshot(situation));

            Assert.Equal(badge, state.Badge.ToString());
            Assert.Contains(tooltipPart, state.Tooltip);
        }

        [Theory]
        [InlineData(null, 11, false)]
        [InlineData(52, 63, false)]
        [InlineData(53, 63, true)]
        public void TooltipIsCutTo63Characters(int? stateLength, int expectedLength, bool cut)
        {
            // Tooltip is non-public and found by name at run time, so renaming it or changing its
            // parameters fails this test only when it runs.
            var tooltip = (string)typeof(TrayIcons).Assembly.GetType("TorleLix.Tray.Program", true)
                .GetMethod("Tooltip", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { stateLength == null ? null : new string('ب', stateLength.Value) });

            Assert.StartsWith("TorleLix — ", tooltip);
            Assert.Equal(expectedLength, tooltip.Length);
            Assert.Equal(cut, tooltip.EndsWith("…", StringComparison.Ordinal));
        }

        private static AgentStatusSnapshot Snapshot(string situation)
        {
            if (situation == "agent down")
            {
                return null;
            }

            // Worked: "server down" has rank 2, so Has is true for it, "company failing" and
            // "working" but false for "unpaired" and "revoked"; "all well" is not listed, rank is
            // -1 and no fault is set.
            var rank = Array.IndexOf(Faults, situation);
            bool Has(string fault) => rank >= 0 && Array.IndexOf(Faults, fault) >= rank;
            return new AgentStatusSnapshot
            {
                paired = !Has("unpaired"),
                accessRevoked = Has("revoked"),
                serverReachable = !Has("server down"),
                activityState = Has("working") ? "working" : "idle",
                currentActivity = Has("working") ? "ارسال فاکتورها" : null,
                companies = new List<CompanyStatusSnapshot>
                {
                    new CompanyStatusSnapshot { companyId = 1, companyName = "پخش تهران", connectionOk = null },
                    new CompanyStatusSnapshot
                    {
                        companyId = 2,
                        companyName = "شرکت دوم",
                        displayName = "حسابداری البرز",
                        connectionOk = !Has("company failing"),
                    },
                },
            };
        }
    }
}
