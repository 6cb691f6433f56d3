using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A change marker: a random part that identifies the store and a sequence number within it.
/// </summary>
public record RandomSequence(Guid Random, long Sequence)
{
    public string Format() => Random.ToString("N") + "-" + Sequence.ToString(CultureInfo.InvariantCulture);
}
