/*
 * Declares access to stored recipes: list all, save one, and delete or check one by recipe id.
 */
using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

public interface IRecipeRepository : IRepositoryMarker
{
    List<Recipe> ListAll();
    void Save(Recipe recipe);
    bool DeleteByRecipeId(string recipeId);
    bool ExistsRecipeId(string recipeId);
}
