namespace ZalbeTec;

// A file in a checked list: shows its display text, carries its path.
internal sealed class LogFileItem(string display, string fullPath)
{
    public string FullPath { get; } = fullPath;

    public override string ToString() => display;
}
