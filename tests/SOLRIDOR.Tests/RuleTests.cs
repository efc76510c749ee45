// The rules the jobs rest on: catalogue entry checks, the cache path, error codes and categories.
using System;
using System.IO;
using Xunit;

namespace SOLRIDOR.Tests {
public class RuleTests {
    /// <summary>
    /// The tests expect CachePath to accept this id and to refuse "member-7" and null with
    /// ApiError.
    /// </summary>
    const string User = "3f6b2c1e-8d4a-4b7e-9c2f-5a1d0e6b7c84";
    /// <summary>
    /// Builds a fresh asset on each call, so each break in the loop below changes its own copy and
    /// leaves the others valid.
    /// </summary>
    static Asset Valid() { return new Asset { id = "palm-date", width = 64, height = 64, sha256 = new string('a', 64), preview = "previews/sheet-1.jpg" }; }

    [Fact]
    public void ValidateAssetRefusesEachBadField() {
        Service.ValidateAsset(Valid());
        // Each change breaks exactly one field: an id with a parent step, zero width, a height of
        // 20001, uppercase hex in sha256, a non-jpg preview, and a preview that climbs out with
        // "..".
        Action<Asset>[] breaks = {
            a => a.id = "../palm", a => a.width = 0, a => a.height = 20001,
            a => a.sha256 = new string('A', 64), a => a.preview = "previews/sheet-1.png", a => a.preview = "../previews/sheet-1.jpg",
        };
        foreach (var change in breaks) {
            var asset = Valid(); change(asset);
            // Every bad field gives the same message, so the test cannot tell which field failed;
            // it checks only that each one alone is refused.
            Assert.Equal("Invalid catalogue entry.", Assert.Throws<InvalidDataException>(() => Service.ValidateAsset(asset)).Message);
        }
        // Null is refused with the same exception type, but its message is not checked.
        Assert.Throws<InvalidDataException>(() => Service.ValidateAsset(null));
    }

    [Fact]
    public void CachePathSitsInsideTheUsersFolder() {
        string root = Path.Combine(Path.GetTempPath(), "cache");
        // The file name comes from the asset id plus ".png", not from the preview name, and it
        // sits under root, then the user id, then the fixed folders.
        Assert.Equal(Path.Combine(root, User, "01_PNG_Assets", "Originals", "palm-date.png"), Service.CachePath(root, User, Valid()));
        Assert.Equal("sign_in_required", Assert.Throws<ApiError>(() => Service.CachePath(root, "member-7", Valid())).Code);
        Assert.Throws<ApiError>(() => Service.CachePath(root, null, Valid()));
    }

    [Fact]
    public void ApiErrorKeepsRawCodeAndFallsBackToDefaultMessage() {
        // The code is kept exactly as given, while the message lookup is case-sensitive:
        // "Trial_Expired" and null both get the generic message.
        var known = new ApiError("trial_expired");
        Assert.Equal("trial_expired", known.Code);
        Assert.Equal("Your trial has ended. Open Membership on the website for continued access.", known.Message);
        var odd = new ApiError("Trial_Expired");
        Assert.Equal("Trial_Expired", odd.Code);
        Assert.Equal("The service is not ready or could not be reached. Please try again shortly.", odd.Message);
        Assert.Equal(odd.Message, new ApiError(null).Message);
    }

    [Fact]
    public void TaxonomyFallsBackFromOwnToCuratedToDerived() {
        var own = new Asset { id = "tree-birch", category_key = "PLANTING/trees/palms", category_path = new[] { "Planting", "Trees", "Palms" } };
        // An own key with one label per segment is used as it stands.
        Assert.Equal("PLANTING/trees/palms", Taxonomy.Get(own).key);
        // Fewer labels than key segments is invalid, so the curated entry applies.
        own.category_path = new[] { "Planting", "Trees" };
        // With two labels for three segments, the own category is dropped and the curated entry
        // for tree-birch gives the deciduous key.
        Assert.Equal("PLANTING/trees/deciduous", Taxonomy.Get(own).key);
        Assert.Equal("Planting › Trees › Deciduous", Taxonomy.Display(own));
        // Derived from section and group: "Street Furniture" becomes "STREET_FURNITURE" and
        // "park_benches" becomes "park-benches" in the key, while the labels keep spaces.
        var derived = Taxonomy.Get(new Asset { id = "bench-2", section = "Street Furniture", group = "park_benches" });
        Assert.Equal("STREET_FURNITURE/park-benches", derived.key);
        Assert.Equal(new[] { "STREET FURNITURE", "park benches" }, derived.path);
        // With no own, curated or derived category, the asset lands in OTHER/other.
        var none = Taxonomy.Get(new Asset { id = "thing" });
        Assert.Equal("OTHER/other", none.key);
        Assert.Equal(new[] { "OTHER", "Other" }, none.path);
    }

    [Fact]
    public void CategoryMatchesWholeSegmentsOnly() {
        var palm = new Asset { id = "p", category_key = "PLANTING/trees/palms", category_path = new[] { "Planting", "Trees", "Palms" } };
        // An empty filter matches everything, and a prefix must end on a "/" boundary, so "PLANT"
        // and "PLANTING/tree" both miss.
        Assert.True(Taxonomy.Matches(palm, ""));
        Assert.True(Taxonomy.Matches(palm, "PLANTING/trees"));
        Assert.True(Taxonomy.Matches(palm, "PLANTING/trees/palms"));
        Assert.False(Taxonomy.Matches(palm, "PLANT"));
        Assert.False(Taxonomy.Matches(palm, "PLANTING/tree"));
    }
}
}
