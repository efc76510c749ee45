/*
 * Resolves each asset to a category key and display path: the asset's own fields first, then a
 * JSON table embedded in the assembly and keyed by asset id, then a label built from section and
 * group. The table is read once and shared by every call; Matches and Display both go through Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SOLRIDOR {

public sealed class CategoryInfo {
 public string key { get; set; }
 public string[] path { get; set; }
}

public static class Taxonomy {
 static readonly Dictionary<string, CategoryInfo> fallback = Load();
 public static readonly string[] RootOrder = new[]{"PLANTING","OUTDOORS","INDOORS","BUILDINGS","MOBILITY","SURFACES"};

 static Dictionary<string, CategoryInfo> Load() {
  using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLRIDOR.Taxonomy.json")) {
   // A missing resource leaves the table empty, so such assets fall through to the derived label.
   if (s == null) return new Dictionary<string, CategoryInfo>();
   using (StreamReader r = new StreamReader(s)) return new JavaScriptSerializer{MaxJsonLength=16000000}.Deserialize<Dictionary<string, CategoryInfo>>(r.ReadToEnd());
  }
 }
 static bool Valid(CategoryInfo p) {
  // A key is an upper-case root plus lower-case slash segments, such as PLANTING/trees/palms, and
  // needs that many path labels, here three, each non-blank, at most 100 characters and free of
  // control characters; seven levels fail.
  return p != null && Regex.IsMatch(p.key ?? "", @"^[A-Z_]+(?:/[a-z0-9-]+)*$") && p.path != null && p.path.Length == (p.key ?? "").Split('/').Length && p.path.Length <= 6 && p.path.All(x=>!string.IsNullOrWhiteSpace(x) && x.Length <= 100 && !x.Any(char.IsControl));
 }
 public static CategoryInfo Get(Asset asset) {
  var exact = new CategoryInfo{key=asset.category_key, path=asset.category_path};
  CategoryInfo row;
  if (Valid(exact)) return exact;
  if (fallback.TryGetValue(asset.id, out row) && Valid(row)) return row;
  // Future arbitrary folders have no curated key; use their own folder instead of falling back and mislabelling them.
  string root = string.IsNullOrWhiteSpace(asset.section) ? "OTHER" : Regex.Replace(asset.section.ToUpperInvariant(), "[^A-Z_]", "_");
  string leaf = string.IsNullOrWhiteSpace(asset.group) ? "Other" : asset.group.Replace('_',' ');
  // Section "Street Furniture" with group "park_benches" gives key STREET_FURNITURE/park-benches
  // and path STREET FURNITURE, park benches.
  string key = Regex.Replace(leaf.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
  if (key.Length==0) key="other";
  return new CategoryInfo{key=root + "/" + key, path=new[]{root.Replace('_',' '),leaf}};
 }
 /// <summary>
 /// The trailing slash keeps PLANT from matching PLANTING/trees; an empty key matches everything.
 /// </summary>
 public static bool Matches(Asset asset, string key) { var c=Get(asset); return string.IsNullOrEmpty(key) || c.key==key || c.key.StartsWith(key+"/", StringComparison.Ordinal); }
 public static string Display(Asset asset) { return string.Join(" › ", Get(asset).path); }
}}
