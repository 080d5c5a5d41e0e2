namespace ZalbeTec;

// The toolkit's button.
internal class TkButton : Button
{
}
