/*
 * A recipes row; RecipeId is a separate string identifier that the context makes unique, Id is the
 * database key, Version starts at "1.0" and IsSystem is an int flag.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class Recipe
{
    public int Id { get; set; }
    public string RecipeId { get; set; } = "";
    public string RecipeName { get; set; } = "";
    public string ProductKey { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public string RecipeData { get; set; } = "";
    public int IsSystem { get; set; }
    public int? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string AlgorithmType { get; set; } = "";
}
