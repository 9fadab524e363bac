namespace WelteNia;

/// <summary>
/// The notice every type of the mod carries: where its source is to be read.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.All, AllowMultiple = false, Inherited = false)]
internal sealed class SourceNoticeAttribute : System.Attribute
{
    internal string Text { get; }

    public SourceNoticeAttribute(string text) { Text = text; }
}
