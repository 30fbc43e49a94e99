// Stand-in for QuestPDF (not served here): the layout elements behind the fluent calls this program makes.
// Each element measures its height for a given width and draws itself into a box on a SkiaSharp canvas;
// columns and tables split into pieces (items, rows) so that the page can move whole rows to a new page.
using QuestPDF.Fluent;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    /// <summary>An unbreakable strip of content: its height and how to draw it at (x, y).</summary>
    internal record Piece(float Height, Action<SKCanvas, float, float> Draw);

    /// <summary>An empty slot or a wrapper around one child.</summary>
    internal class Element : IContainer
    {
        public Element? Child;
        public PageDescriptor? Page;

        public virtual float Measure(float w) => Child?.Measure(w) ?? 0;
        public virtual float Width(float w) => w;
        public virtual void Draw(SKCanvas canvas, float x, float y, float w, float h) => Child?.Draw(canvas, x, y, w, h);

        // An empty slot passes its child's pieces on; every other element is one unbreakable piece.
        public virtual IEnumerable<Piece> Split(float w)
        {
            if (GetType() == typeof(Element) && Child is not null) return Child.Split(w);
            float h = Measure(w);
            return [new Piece(h, (canvas, x, y) => Draw(canvas, x, y, w, h))];
        }

        protected static SKPaint Fill(string color) => new() { Color = SKColor.Parse(color), IsAntialias = true };
    }

    internal abstract class StackElement : Element
    {
        public override float Measure(float w) => Split(w).Sum(p => p.Height);

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            foreach (var piece in Split(w)) { piece.Draw(canvas, x, y); y += piece.Height; }
        }
    }

    internal class ColumnElement : StackElement
    {
        public readonly List<Element> Items = new();
        public override IEnumerable<Piece> Split(float w) => Items.SelectMany(i => i.Split(w));
    }

    internal class TableElement : StackElement
    {
        public readonly List<(float Constant, float Relative)> Columns = new();
        public readonly List<Element> Cells = new();

        public override IEnumerable<Piece> Split(float w)
        {
            float free = Math.Max(0, w - Columns.Sum(c => c.Constant));
            float weights = Math.Max(1e-3f, Columns.Sum(c => c.Relative));
            var widths = Columns.Select(c => c.Constant + free * c.Relative / weights).ToArray();

            foreach (var row in Cells.Chunk(Math.Max(1, Columns.Count)))
            {
                float h = row.Select((cell, i) => cell.Measure(widths[i])).Max();
                yield return new Piece(h, (canvas, x, y) =>
                {
                    for (int i = 0; i < row.Length; i++) { row[i].Draw(canvas, x, y, widths[i], h); x += widths[i]; }
                });
            }
        }
    }

    internal class PaddingElement : Element
    {
        public float Left, Top, Right, Bottom;

        public override float Measure(float w) => Top + Bottom + base.Measure(w - Left - Right);

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h) =>
            base.Draw(canvas, x + Left, y + Top, w - Left - Right, h - Top - Bottom);

        // Around a table or column: the top padding goes with the first piece, the bottom with the last.
        public override IEnumerable<Piece> Split(float w)
        {
            var inner = Child?.Split(w - Left - Right).ToList() ?? new();
            if (inner.Count <= 1) return base.Split(w);
            return inner.Select((p, i) =>
            {
                float top = i == 0 ? Top : 0, bottom = i == inner.Count - 1 ? Bottom : 0;
                return new Piece(p.Height + top + bottom, (canvas, x, y) => p.Draw(canvas, x + Left, y + top));
            });
        }
    }

    internal class BackgroundElement : Element
    {
        public string Color = "#FFFFFF";

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            using var paint = Fill(Color);
            canvas.DrawRect(x, y, w, h, paint);
            base.Draw(canvas, x, y, w, h);
        }
    }

    internal class BorderBottomElement : Element
    {
        public float Thickness;
        public string Color = "#000000";

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            base.Draw(canvas, x, y, w, h);
            using var paint = Fill(Color);
            canvas.DrawRect(x, y + h - Thickness, w, Thickness, paint);
        }
    }

    internal class HeightElement : Element
    {
        public float Value;
        public override float Measure(float w) => Value;
        public override void Draw(SKCanvas canvas, float x, float y, float w, float h) => base.Draw(canvas, x, y, w, Value);
    }

    /// <summary>Horizontal/Vertical: -1 start, 0 centre, 1 end; null fills that direction.</summary>
    internal class AlignElement : Element
    {
        public float? Horizontal, Vertical;

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            float cw = Horizontal is null ? w : Math.Min(w, Child?.Width(w) ?? 0);
            float ch = Vertical is null ? h : Math.Min(h, Measure(cw));
            base.Draw(canvas, x + (w - cw) * ((Horizontal ?? -1) + 1) / 2, y + (h - ch) * ((Vertical ?? -1) + 1) / 2, cw, ch);
        }
    }

    internal class LineElement : Element
    {
        public float Thickness;
        public string Color = "#000000";

        public override float Measure(float w) => Thickness;

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            using var paint = Fill(Color);
            canvas.DrawRect(x, y, w, Thickness, paint);
        }
    }

    internal class ImageElement(SKImage? image) : Element
    {
        public override float Measure(float w) => image is null ? 0 : w * image.Height / image.Width;

        // FitArea: as large as the box allows, aspect ratio kept, centred.
        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            if (image is null) return;
            float scale = Math.Min(w / image.Width, h / image.Height);
            float iw = image.Width * scale, ih = image.Height * scale;
            canvas.DrawImage(image, SKRect.Create(x + (w - iw) / 2, y + (h - ih) / 2, iw, ih), new SKSamplingOptions(SKFilterMode.Linear));
        }
    }

    internal class TextElement(string text) : Element
    {
        public TextStyle Style = new();

        private SKFont Font()
        {
            var fallback = Page?.DefaultStyle ?? new TextStyle();
            var weight = Style.Weight ?? fallback.Weight ?? SKFontStyleWeight.Normal;
            var typeface = SKTypeface.FromFamilyName(null, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            return new SKFont(typeface, Style.Size ?? fallback.Size ?? 12);
        }

        private List<string> Lines(SKFont font, float w)
        {
            var lines = new List<string> { "" };
            // Lines break only at spaces; a "\n" in the text is drawn inside the line instead of
            // starting a new one, unlike QuestPDF, which honours line breaks in text.
            foreach (var word in text.Split(' '))
            {
                string joined = lines[^1].Length == 0 ? word : lines[^1] + " " + word;
                if (lines[^1].Length > 0 && font.MeasureText(joined) > w) lines.Add(word);
                else lines[^1] = joined;
            }
            return lines;
        }

        public override float Measure(float w)
        {
            using var font = Font();
            return Lines(font, w).Count * font.Spacing;
        }

        public override float Width(float w)
        {
            using var font = Font();
            return Lines(font, w).Max(l => font.MeasureText(l));
        }

        public override void Draw(SKCanvas canvas, float x, float y, float w, float h)
        {
            using var font = Font();
            using var paint = Fill(Style.Color ?? Page?.DefaultStyle.Color ?? "#000000");
            float baseline = y - font.Metrics.Ascent;
            foreach (var line in Lines(font, w)) { canvas.DrawText(line, x, baseline, font, paint); baseline += font.Spacing; }
        }
    }
}
