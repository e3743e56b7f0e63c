namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Reporting/metadata row for screen_content — no image bytes.</summary>
/// <remarks>
/// ImageData intentionally absent: the repository returns data bytes via
/// <see cref="ScreenContentData"/>; this row is cheap to list.
/// </remarks>
public sealed class ScreenContentRow
{
    /// <summary>
    /// The same id fetches this row's bytes as a ScreenContentData.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>'image' | 'layout'.</summary>
    public string Kind { get; set; } = "image";

    public string Name { get; set; } = "";

    /// <summary>'draft' | 'published'.</summary>
    public string Status { get; set; } = "draft";

    /// <summary>Layout kind: the stored ScreenSpec JSON; null for plain images.</summary>
    public string? SpecJson { get; set; }

    /// <summary>AI-generated image: the original prompt; null for uploads.</summary>
    public string? Prompt { get; set; }

    /// <summary>AI-generated image: the source design's id; null for uploads.</summary>
    public Guid? DesignId { get; set; }

    /// <summary>Image ContentType; null for layout rows.</summary>
    public string? ContentType { get; set; }

    /// <summary>Image byte length; 0 for layout rows.</summary>
    public int SizeBytes { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>Image bytes + content type of one screen content, for streaming.</summary>
public sealed record ScreenContentData(byte[] Data, string ContentType);
