using System.Collections.Generic;

namespace DokuView.Services;

/// <summary>
/// Sequenced batch of binary signaling messages.
/// Order within a batch is preserved from the source list;
/// order across batches is preserved by Sequence.
/// </summary>
public sealed record SignalBatch(int Sequence, IReadOnlyList<byte[]> Messages);
