// Stand-in for QuestPDF (not served here), with only the members this program calls:
// Document.Create(...).GeneratePdf(path) with one page definition (size, margin, default text size,
// header, content, footer), columns, tables, text, images and lines. Laid out by the elements in
// Elements.cs and drawn with SkiaSharp's PDF back end.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        /// <summary>Lays out every page definition and writes the pages to a PDF file.</summary>
        public void GeneratePdf(string filePath)
        {
            using var stream = new SKFileWStream(filePath);
            using var pdf = SKDocument.CreatePdf(stream);
            foreach (var page in _pages)
                page.Render(pdf);
            pdf.Close();
        }
    }

    public class PageDescriptor
    {
        private PageSize _size = PageSizes.A4;
        private float _margin;
        private readonly Element _header, _content, _footer;
        internal TextStyle DefaultStyle { get; private set; } = new();

        public PageDescriptor()
        {
            _header = new Element { Page = this };
            _content = new Element { Page = this };
            _footer = new Element { Page = this };
        }

        public void Size(PageSize size) => _size = size;
        public void Margin(float value) => _margin = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => DefaultStyle = handler(DefaultStyle);
        public IContainer Header() => _header;
        public IContainer Content() => _content;
        public IContainer Footer() => _footer;

        /// <summary>Content pieces (e.g. table rows) that do not fit go to a new page; header and footer repeat.</summary>
        internal void Render(SKDocument pdf)
        {
            float w = _size.Width - 2 * _margin;
            float headerH = _header.Measure(w), footerH = _footer.Measure(w);
            float room = _size.Height - 2 * _margin - headerH - footerH;

            var pages = new List<List<Piece>> { new() };
            float used = 0;
            foreach (var piece in _content.Split(w))
            {
                // A piece taller than the room stays alone on its page and is drawn past the
                // footer and page edge. QuestPDF instead breaks text across pages and stops with a
                // layout exception for content that can never fit.
                if (used + piece.Height > room && pages[^1].Count > 0) { pages.Add(new()); used = 0; }
                pages[^1].Add(piece);
                used += piece.Height;
            }

            foreach (var pieces in pages)
            {
                var canvas = pdf.BeginPage(_size.Width, _size.Height);
                _header.Draw(canvas, _margin, _margin, w, headerH);
                float y = _margin + headerH;
                foreach (var piece in pieces) { piece.Draw(canvas, _margin, y); y += piece.Height; }
                _footer.Draw(canvas, _margin, _size.Height - _margin - footerH, w, footerH);
                pdf.EndPage();
            }
        }
    }

    public class ColumnDescriptor
    {
        internal readonly ColumnElement Column;
        internal ColumnDescriptor(ColumnElement column) => Column = column;

        public IContainer Item()
        {
            var item = new Element { Page = Column.Page };
            Column.Items.Add(item);
            return item;
        }
    }

    public class TableDescriptor
    {
        internal readonly TableElement Table;
        internal TableDescriptor(TableElement table) => Table = table;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(Table));

        public IContainer Cell()
        {
            var cell = new Element { Page = Table.Page };
            Table.Cells.Add(cell);
            return cell;
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        public void ConstantColumn(float width) => _table.Columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => _table.Columns.Add((0, size));
    }

    public class TextSpanDescriptor
    {
        private readonly TextElement _text;
        internal TextSpanDescriptor(TextElement text) => _text = text;

        public TextSpanDescriptor FontSize(float value) { _text.Style = _text.Style with { Size = value }; return this; }
        public TextSpanDescriptor Bold() { _text.Style = _text.Style with { Weight = SKFontStyleWeight.Bold }; return this; }
        public TextSpanDescriptor SemiBold() { _text.Style = _text.Style with { Weight = SKFontStyleWeight.SemiBold }; return this; }
        public TextSpanDescriptor FontColor(string color) { _text.Style = _text.Style with { Color = color }; return this; }
    }

    public class ImageDescriptor
    {
        internal ImageDescriptor() { }

        /// <summary>Scales the image to fit its space, keeping its aspect ratio (the only mode here).</summary>
        public ImageDescriptor FitArea() => this;
    }

    public class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) => _line = line;

        public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
    }

    public static class ContainerExtensions
    {
        private static T Set<T>(IContainer container, T element) where T : Element
        {
            var parent = (Element)container;
            element.Page = parent.Page;
            parent.Child = element;
            return element;
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
            handler(new ColumnDescriptor(Set(container, new ColumnElement())));

        public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
            handler(new TableDescriptor(Set(container, new TableElement())));

        public static TextSpanDescriptor Text(this IContainer container, string text) =>
            new(Set(container, new TextElement(text)));

        public static ImageDescriptor Image(this IContainer container, byte[] imageData)
        {
            // Bytes SkiaSharp cannot decode give a null image that measures 0 and draws nothing
            // here, where QuestPDF throws. The image is also always fitted to its box whether or
            // not FitArea is called, whereas QuestPDF scales to width unless told otherwise.
            Set(container, new ImageElement(SKImage.FromEncodedData(imageData)));
            return new ImageDescriptor();
        }

        public static LineDescriptor LineHorizontal(this IContainer container, float size) =>
            new(Set(container, new LineElement { Thickness = size }));

        public static IContainer Padding(this IContainer container, float value) =>
            Set(container, new PaddingElement { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer PaddingTop(this IContainer container, float value) =>
            Set(container, new PaddingElement { Top = value });

        public static IContainer Background(this IContainer container, string color) =>
            Set(container, new BackgroundElement { Color = color });

        public static IContainer BorderBottom(this IContainer container, float value) =>
            Set(container, new BorderBottomElement { Thickness = value });

        public static IContainer BorderColor(this IContainer container, string color)
        {
            var border = container as BorderBottomElement ?? Set(container, new BorderBottomElement());
            border.Color = color;
            return border;
        }

        public static IContainer Height(this IContainer container, float value) =>
            Set(container, new HeightElement { Value = value });

        public static IContainer AlignRight(this IContainer container) => Align(container, h: 1);
        public static IContainer AlignCenter(this IContainer container) => Align(container, h: 0);
        public static IContainer AlignMiddle(this IContainer container) => Align(container, v: 0);

        // Consecutive alignments (AlignMiddle().AlignRight()) share one element, as in QuestPDF.
        private static IContainer Align(IContainer container, float? h = null, float? v = null)
        {
            var align = container as AlignElement ?? Set(container, new AlignElement());
            align.Horizontal = h ?? align.Horizontal;
            align.Vertical = v ?? align.Vertical;
            return align;
        }
    }
}
