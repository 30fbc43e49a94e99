/*
 * Turns a card image into an OcrResult. ScanWithAiAsync base64-encodes the file, wraps it in the
 * image shape the chosen provider expects, sends it with a fixed prompt through
 * AiChatService.PostAsync, and hands the reply text to ParseResult. The prompt asks for snake_case
 * keys, which the serializer options map onto the PascalCase properties of OcrResult, OcrBond and
 * OcrBondFilters. Nothing is caught here: a missing file, a reply without a JSON object or
 * malformed JSON reaches the caller as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services
{
    // A card read from its image by an AI provider; the JSON answer uses these names in snake_case.
    public class OcrResult
    {
        public string Name { get; set; } = "";
        public string Allegiance { get; set; } = "";
        public string SetName { get; set; } = "";
        public string Type { get; set; } = "";
        public string Class { get; set; } = "";
        public string Species { get; set; } = "";
        public string Personality { get; set; } = "";
        public string Size { get; set; } = "";
        public int Cost { get; set; }
        public int Life { get; set; }
        public int Move { get; set; }
        public int Range { get; set; }
        public int Attack { get; set; }
        public int Defence { get; set; }
        public List<AbilityData> Abilities { get; set; } = new();
        public List<string> BondsWith { get; set; } = new();
        public List<string> BondsWithSquad { get; set; } = new();
        public List<OcrBond> Bonds { get; set; } = new();
    }

    // One bond phrase on the card: a named card, or a category described by filters.
    public class OcrBond
    {
        public string Kind { get; set; } = ""; // "named" or "category"
        public string CardName { get; set; } = "";
        public string Raw { get; set; } = "";
        /// <summary>
        /// Stays null when the answer has no filters key or sends null, so readers must check it
        /// before use.
        /// </summary>
        public OcrBondFilters? Filters { get; set; }
    }

    public class OcrBondFilters
    {
        /// <summary>
        /// Each filter is null unless the answer gives it, which lets an unnamed criterion be told
        /// apart from an empty one.
        /// </summary>
        public string? Allegiance { get; set; }
        public string? Class { get; set; }
        public string? Species { get; set; }
        public string? UnitTypeContains { get; set; }
        public string? Personality { get; set; }
    }

    public static class OcrService
    {
        private const string Prompt = "This image is a Heroscape army card. Read it and answer with one JSON object only, no other text, with these keys: " +
            "name, allegiance, set_name, type (e.g. \"Unique Hero\", \"Common Squad\"), class, species, personality, size (e.g. \"Medium 5\"), " +
            "cost, life, move, range, attack, defence (whole numbers), abilities (array of {name, description}, description verbatim), " +
            "bonds_with (card names this card bonds with), bonds_with_squad (squad names it bonds with), " +
            "bonds (array, one per bond phrase on the card: {kind: \"named\" with card_name, or \"category\" with filters {allegiance, class, species, unit_type_contains, personality} (only those the phrase names); raw: the phrase as printed}). " +
            "Use \"\" or 0 for anything not on the card.";

        /// <summary>
        /// SnakeCaseLower maps keys such as set_name to SetName and bonds_with_squad to
        /// BondsWithSquad, and case-insensitive matching accepts other casings.
        /// AllowReadingFromString reads a quoted "3" as 3, but a non-numeric string such as "" in a
        /// number field still makes deserialization throw.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        // Sends the card image to the provider and reads its answer. userKey null = the maker's free/premium scan.
        public static async Task<OcrResult> ScanWithAiAsync(string imagePath, string provider, string? userKey)
        {
            // The check comes before the read, so the caller gets this plain message instead of an
            // I/O error.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                throw new FileNotFoundException("Choose a card image first.");

            string data = Convert.ToBase64String(await File.ReadAllBytesAsync(imagePath));
            // Any extension other than .png, .gif or .webp is labelled image/jpeg, including .jpg,
            // .jpeg and a path with no extension.
            string mime = Path.GetExtension(imagePath).ToLowerInvariant() switch
            {
                ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg"
            };
            // The "claude" provider takes a base64 source block. Every other provider value gets
            // an image_url part holding a data URL with the same bytes.
            object image = provider == "claude"
                ? new { type = "image", source = new { type = "base64", media_type = mime, data } }
                : new { type = "image_url", image_url = new { url = $"data:{mime};base64,{data}" } };
            // A provider string other than "claude" or "openai" falls through to the last model
            // name, so an unknown provider is not rejected here.
            string model = provider switch { "claude" => "claude-sonnet-4-6", "openai" => "gpt-5.5", _ => "gemini-3.5-flash" };

            // The prompt is set as Content and also as a text part placed after the image in
            // Parts.
            var message = new ChatMessage { Content = Prompt, Parts = new object[] { image, new { type = "text", text = Prompt } } };
            string reply = await AiChatService.PostAsync(provider, userKey, model, "", new List<ChatMessage> { message });
            return ParseResult(reply);
        }

        // The JSON object in the answer (fenced or not); missing keys keep their defaults.
        private static OcrResult ParseResult(string reply)
        {
            // Taking the first '{' through the last '}' drops code fences and prose around the
            // object. For example, "```json\n{"name":"X"}\n```" yields {"name":"X"}. A reply with
            // no '{', or with its last '}' before its first '{', throws with the reply text.
            int start = reply.IndexOf('{'), end = reply.LastIndexOf('}');
            if (start < 0 || end < start)
                throw new FormatException("The answer held no card data: " + reply.Trim());

            // A bare JSON null deserializes to null, hence the fallback to an empty result.
            var r = JsonSerializer.Deserialize<OcrResult>(reply.Substring(start, end - start + 1), JsonOptions) ?? new OcrResult();
            // An explicit null for a list key overwrites the initializer's empty list, so each
            // list is reset here. After these four lines, no list on the result is null.
            r.Abilities ??= new();
            r.BondsWith ??= new();
            r.BondsWithSquad ??= new();
            r.Bonds ??= new();
            return r;
        }
    }
}
