/*
 * Loads the English terminology with isCat false, changes one allergen in memory and expects
 * ValidateTerminology to refuse it.
 */
using beldedor.Services;
using Xunit;

namespace BeldeDor.Tests.Services;

public class A7ReportDataTests
{
    [Fact]
    public void A_terminology_file_off_the_food_and_contact_split_is_refused()
    {
        var terminology = A7ReportData.LoadTerminology(AppContext.BaseDirectory, isCat: false, "en");
        // Moving the first allergen to the contact category is enough here to break the 54/46
        // split the refusal message must cite.
        terminology["allergens"]![0]!["category"] = "contact";

        var refused = Assert.Throws<A7ReportData.A7ReportException>(() => A7ReportData.ValidateTerminology(terminology));
        Assert.Contains("54/46", refused.Message);
    }
}
