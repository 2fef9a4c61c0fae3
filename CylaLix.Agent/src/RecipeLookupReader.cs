/*
 * Looks up one recipe by its trimmed name and fills a response object that is returned on every
 * path. A blank name, an unknown recipe or any exception leaves Error set. Ok and Found are set
 * only after the whole read, ingredients included, has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Reads one recipe from the game's recipe list: what it makes, how many, where and how long
    /// it is crafted, and its ingredients. Runs on the main thread.
    /// </summary>
    internal static class RecipeLookupReader
    {
        internal static RecipeLookupResponse Read(RecipeLookupRequest request)
        {
            var resp = new RecipeLookupResponse { CapturedAtUtc = DateTime.UtcNow };
            // A null request or a null name becomes an empty string, so the blank check below
            // covers both cases.
            string name = (request?.Name ?? "").Trim();
            resp.Name = name;
            if (name.Length == 0) { resp.Error = "name required"; return resp; }
            try
            {
                Recipe recipe = CraftingManager.GetRecipe(name);
                if (recipe == null) { resp.Error = "recipe_not_found"; return resp; }
                resp.Found = true;
                // Falls back to the requested name when the recipe reports no name of its own.
                resp.Name = recipe.GetName() ?? name;
                resp.OutputCount = recipe.count;
                resp.CraftingArea = V3Compat.GetMember(recipe, "craftingArea") as string ?? "";
                object time = V3Compat.GetMember(recipe, "craftingTime");
                // An absent member gives 0; otherwise Convert.ToSingle converts whatever numeric
                // type the member holds.
                resp.CraftingTime = time == null ? 0f : Convert.ToSingle(time);
                var ingredients = new List<RecipeIngredientEntry>();
                // A null or non-enumerable ingredients member leaves the ingredient array empty
                // instead of failing the lookup.
                if (recipe.ingredients is IEnumerable list)
                {
                    foreach (object entry in list)
                    {
                        // Non-stack entries and empty stacks are skipped rather than reported.
                        if (!(entry is ItemStack stack) || stack.IsEmpty()) continue;
                        ItemClass itemClass = V3Compat.StackItem(stack)?.ItemClass;
                        if (itemClass == null) continue;
                        string display = itemClass.GetItemName();
                        // A failing localization call is swallowed, so the internal item name
                        // stays as the display name.
                        try { display = itemClass.GetLocalizedItemName() ?? display; } catch { }
                        ingredients.Add(new RecipeIngredientEntry { ItemName = itemClass.GetItemName(), DisplayName = display, Count = V3Compat.StackCount(stack) });
                    }
                }
                resp.Ingredients = ingredients.ToArray();
                resp.Ok = true;
            }
            catch (Exception ex) { resp.Error = ex.Message; Log.Warning("[CylaLix] recipe_lookup: " + ex.Message); }
            return resp;
        }
    }
}
