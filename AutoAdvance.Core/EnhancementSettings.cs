/*
 * Holds four image-correction amounts and converts between them and a list of image operations.
 * Operations emits only the non-zero steps in the fixed Kinds order. TryExtract accepts only a
 * list in that same order.
 */
namespace AutoAdvance.Core;

/// <summary>
/// Deterministic image corrections supported by the desktop workflow.
/// </summary>
public sealed record EnhancementSettings
{
    /// <summary>
    /// Index positions match the constructor arguments and Values.
    /// </summary>
    private static readonly string[] Kinds =
    [
        "brightness", "contrast", "histogram", "sharpness"
    ];

    public static EnhancementSettings Neutral { get; } = new(0, 0, 0, 0);

    public EnhancementSettings(
        double brightness = 0,
        double contrast = 0,
        double histogramContrast = 0,
        double sharpness = 0)
    {
        double[] values = [brightness, contrast, histogramContrast, sharpness];
        for (var index = 0; index < values.Length; index++)
        {
            // Sharpness (index 3) ranges over 0–300, and the other three over -100–100.
            var min = index == 3 ? 0 : -100;
            var max = index == 3 ? 300 : 100;
            if (!double.IsFinite(values[index]) || values[index] < min || values[index] > max)
                throw new ArgumentOutOfRangeException(nameof(brightness), "Invalid enhancement setting.");
        }

        Brightness = brightness;
        Contrast = contrast;
        HistogramContrast = histogramContrast;
        Sharpness = sharpness;
    }

    public double Brightness { get; }
    public double Contrast { get; }
    public double HistogramContrast { get; }
    public double Sharpness { get; }

    public double[] Values => [Brightness, Contrast, HistogramContrast, Sharpness];

    public ImageOperation[] Operations()
    {
        // Neutral therefore yields an empty array.
        return [.. Values
            .Select((value, index) => ImageOperation.Create(Kinds[index], value))
            .Where(step => step.Value != 0)];
    }

    public static bool TryExtract(IEnumerable<ImageOperation> operations, out EnhancementSettings settings)
    {
        var values = new double[Kinds.Length];
        var lastOrder = -1;

        foreach (var step in operations)
        {
            step.Validate();
            var order = Array.IndexOf(Kinds, step.Kind);
            // An unknown kind gives -1, and a repeated or out-of-order kind gives an index no
            // greater than the last one, so all three are rejected. For example, contrast then
            // sharpness passes, while sharpness then contrast fails.
            if (order <= lastOrder)
            {
                settings = Neutral;
                return false;
            }

            values[order] = step.Value;
            lastOrder = order;
        }

        // Kinds that are absent stay at 0, and an empty list gives neutral values.
        settings = new EnhancementSettings(values[0], values[1], values[2], values[3]);
        return true;
    }
}
