// Stand-in for QuestPDF (not served here), with only the members this program calls:
// the licence setting, page sizes, colours and the types the fluent calls pass around.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>A slot in the layout; the QuestPDF.Fluent extension methods fill it.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public record TextStyle(float? Size = null, SkiaSharp.SKFontStyleWeight? Weight = null, string? Color = null);
}

namespace QuestPDF.Helpers
{
    public record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 842f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5", Lighten3 = "#EEEEEE", Lighten2 = "#E0E0E0", Darken2 = "#616161";
        }

        public static class Blue
        {
            public const string Medium = "#2196F3";
        }
    }
}
