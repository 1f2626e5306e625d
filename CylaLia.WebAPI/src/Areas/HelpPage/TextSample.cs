// Stand-in for the help page scaffold's TextSample (the ASP.NET Web API help page area is not in the
// repository): a fixed text that the help page shows as a sample.
namespace CylaLia.WebAPI.Areas.HelpPage
{
    public class TextSample
    {
        public TextSample(string text)
        {
            Text = text ?? throw new System.ArgumentNullException(nameof(text));
        }

        public string Text { get; }

        public override bool Equals(object obj) => obj is TextSample other && Text == other.Text;

        public override int GetHashCode() => Text.GetHashCode();

        public override string ToString() => Text;
    }
}
