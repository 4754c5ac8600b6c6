/*
 * Builds detection recipes from cached products in both recipe_json shapes, checks the recipe id,
 * steps and slot count, then checks that a lot's detection_params replace only the matching
 * analyze params. A slot that fails to read leaves the recipe empty.
 */
using beldedor.Models;
using beldedor.Services;
using Xunit;

namespace BeldeDor.Tests.Services;

public class DetectionRecipesTests
{
    /// <summary>
    /// num_dots holds a ${dots} placeholder and min_radius a fixed 20, so an overridden value can
    /// be told apart from a kept one.
    /// </summary>
    const string Steps = """[{"step_id":1,"action":"capture"},{"step_id":2,"action":"analyze","params":{"num_dots":"${dots}","min_radius":20}}]""";

    [Theory]
    [InlineData("{\"steps\":" + Steps + ",\"param_slots\":[{\"slot_id\":\"dots\",\"default_value\":9}]}", 1)]
    [InlineData(Steps, 0)]   // older products: recipe_json is the steps array itself
    public void A_product_recipe_gives_its_steps_and_the_lot_overrides_analyze_params(string recipeJson, int slots)
    {
        var product = new CachedProduct { Id = 12, VersionSeq = 3, ProductKey = "ebi-a7", AlgorithmType = "matrix_grid", RecipeJson = recipeJson };

        var recipe = DetectionRecipes.BuildFromProduct(product);

        // The id comes from the product's Id and VersionSeq: 12 and 3 give product_12_v3.
        Assert.Equal("product_12_v3", recipe.RecipeId);
        Assert.Equal(new[] { "capture", "analyze" }, recipe.Steps.Select(s => s.Action));
        Assert.Equal(slots, recipe.ParamSlots.Count);
        DetectionRecipes.InjectDetectionParams(recipe, LotEnvelopePayload.Parse("""{"detection_params":{"num_dots":100}}""")!);
        Assert.Equal("100", recipe.Steps[1].Params["num_dots"]!.ToString());
        Assert.Equal("20", recipe.Steps[1].Params["min_radius"]!.ToString());
    }

    [Fact]
    public void A_recipe_with_a_slot_that_fails_to_read_gives_no_steps_to_run()
    {
        // Unlike the first case, slot_id is a number and no default_value is given.
        var product = new CachedProduct { Id = 12, VersionSeq = 3, RecipeJson = "{\"steps\":" + Steps + ",\"param_slots\":[{\"slot_id\":9}]}" };

        var recipe = DetectionRecipes.BuildFromProduct(product);

        Assert.Empty(recipe.Steps);   // a device run then stops with NO_RECIPE_STEPS
        Assert.Empty(recipe.ParamSlots);
    }
}
