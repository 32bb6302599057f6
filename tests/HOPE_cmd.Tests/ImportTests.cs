using System.IO;
using System.Linq;
using Xunit;

namespace HOPE_cmd.Tests
{
    public class ImportTests
    {
        [Fact]
        public void CarePlanTemplateIsSavedWithItsActivities()
        {
            // The second activity has no type element. It still loads, because the enum field
            // defaults to single, and both codes must arrive in file order.
            File.WriteAllText("plan.xml", "<CarePlan><activities><Activity><type>single</type><code><code>HT_Weight</code></code></Activity>"
                + "<Activity><code><code>HT_Pulse</code></code></Activity></activities></CarePlan>");
            Assert.Contains("Import completed", Cmd.Run("", "impPlan", "p1", "plan.xml"));
            // Single requires the shared server to hold exactly one care plan at this point.
            Assert.Equal(new[] { "HT_Weight", "HT_Pulse" }, Cmd.Server.CarePlans.Values.Single().activities.Select(a => a.code.code));
        }

        [Fact]
        public void ImportFailsForMissingFileOrOtherXml()
        {
            File.WriteAllText("patient.xml", "<Patient />");
            // These are the two inputs XMLUtil.ReadXMLFile answers with null: a file that does not
            // exist, and XML whose root is not CarePlan.
            Assert.Contains("Import failed for file: missing.xml", Cmd.Run("", "impPlan", "p1", "missing.xml"));
            Assert.Contains("Import failed for file: patient.xml", Cmd.Run("", "impPlan", "p1", "patient.xml"));
        }

        [Fact]
        public void ObservationsOfKnownPatientsWithDatesAreSaved()
        {
            // There are four data rows. Only the first two are expected to be saved: the third has
            // an empty effective date, and the fourth names a patient the register lacks.
            File.WriteAllText("obs.tab", "id\tguid\tcode\teffective\tcode.0\tunit.0\tvalue.0\tcode.1\tunit.1\tvalue.1\n"
                + "pat1\t\tHT_Weight\t2026-03-01\tweight\tkg\t72.5\npat2\tg2\tHT_Weight\t2026-03-01 08:30\tweight\tkg\t80\tfat\t%\t21.5\n"
                + "pat1\t\tHT_Weight\t\tweight\tkg\t70\nnobody\t\tHT_Weight\t2026-03-01\tweight\tkg\t60\n");
            string output = Cmd.Run("", "obs", "p1", "obs.tab");
            Assert.Contains("Saved for pat1 HT_Weight weight=72.5 kg", output);
            Assert.Contains("Number of observations saved: 2", output);
            Assert.Equal(2, Cmd.Server.Outcomes.Count);
            // Each observation prints as its values joined by ", ". Sorting makes the comparison
            // independent of dictionary order.
            Assert.Equal(new[] { "weight=72.5 kg", "weight=80 kg, fat=21.5 %" }, Cmd.Server.Observations.Values.Select(o => o.ToString()).Order());
            // The guid column's value g2 becomes the stored observation's key, rather than a newly
            // generated one.
            Assert.Contains("g2", Cmd.Server.Observations.Keys);
        }
    }
}
