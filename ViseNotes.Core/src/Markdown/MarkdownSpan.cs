namespace ViseNotes.Core.Markdown;

/// <summary>Blockart beim Einlesen von Markdown.</summary>
public enum BlockKind { Paragraph, Heading, Bullet, Numbered, Task, Quote, Code, Rule, Table, Image, Blank }

/// <summary>Inline-Stil eines Textstücks.</summary>
/// <remarks>
/// Styles combine; Bold | Italic is 3.
/// </remarks>
[Flags]
public enum InlineStyle { None = 0, Bold = 1, Italic = 2, Strike = 4, Code = 8, Highlight = 16,
    Link = 32, WikiLink = 64, Tag = 128, Date = 256 }
