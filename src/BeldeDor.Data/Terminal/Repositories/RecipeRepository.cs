using BeldeDor.Data.Terminal.Entities;
using BeldeDor.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// 시약별 분석 레시피 CRUD 리포지터리.
/// </summary>
public class RecipeRepository : IRecipeRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;

    public RecipeRepository(TerminalDbContext db) => _db = db;

    /// <summary>전체 레시피 목록 반환 — 최신 생성순.</summary>
    public List<Recipe> ListAll()
        => _db.Recipes
              .OrderByDescending(r => r.CreatedAt)
              .ToList();

    /// <summary>
    /// 레시피 저장. Id=0이면 신규 추가, Id>0이면 RecipeId 단위 전체 갱신.
    /// 신규 레시피는 IsSystem=0 강제 — 사용자 레시피는 항상 편집 가능.
    /// </summary>
    public void Save(Recipe recipe)
    {
        if (recipe.Id == 0)
        {
            if (string.IsNullOrEmpty(recipe.CreatedAt))
                recipe.CreatedAt = DateTime.UtcNow.ToString("O");
            recipe.IsSystem = 0;
            _db.Recipes.Add(recipe);
        }
        else
        {
            // Updates match on RecipeId, not Id. If no row has that RecipeId, nothing changes and
            // the save writes nothing.
            var existing = _db.Recipes.FirstOrDefault(r => r.RecipeId == recipe.RecipeId);
            if (existing != null)
            {
                // IsSystem and CreatedAt are not copied, so an edit keeps a sample's protection
                // flag and its original creation time.
                existing.RecipeName   = recipe.RecipeName;
                existing.ProductKey   = recipe.ProductKey;
                existing.Description  = recipe.Description;
                existing.Author       = recipe.Author;
                existing.Version      = recipe.Version;
                existing.RecipeData   = recipe.RecipeData;
                // A null algorithm falls back to WestgardMultiRule.AlgorithmKey only on update.
                // The insert path stores it as given.
                existing.AlgorithmType = recipe.AlgorithmType ?? WestgardMultiRule.AlgorithmKey;
            }
        }
        _db.SaveChanges();
    }

    /// <summary>
    /// RecipeId로 삭제. IsSystem=1(앱 제공 기본 샘플) 레시피는 삭제 불가.
    /// </summary>
    public bool DeleteByRecipeId(string recipeId)
    {
        // The IsSystem filter makes a system recipe look absent, so deleting one returns false,
        // the same as for an unknown RecipeId.
        var entity = _db.Recipes
                        .FirstOrDefault(r => r.RecipeId == recipeId && r.IsSystem == 0);
        if (entity == null) return false;
        _db.Recipes.Remove(entity);
        _db.SaveChanges();
        return true;
    }

    /// <summary>RecipeId 중복 검사.</summary>
    public bool ExistsRecipeId(string recipeId)
        => _db.Recipes.Any(r => r.RecipeId == recipeId);
}
