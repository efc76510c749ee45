namespace SOLRIDOR {
// One independently named saved set.
public sealed class StarterSet { public string name { get; set; } public string[] ids { get; set; } }
}
