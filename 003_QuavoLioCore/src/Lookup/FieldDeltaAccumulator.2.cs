namespace QuavoLio.Core.Lookup;

public sealed class FieldDeltaAccumulator {
  private readonly Dictionary<string, string> fields = new(StringComparer.Ordinal);

  public IReadOnlyDictionary<string, string> Snapshot =>
    new Dictionary<string, string>(fields, StringComparer.Ordinal);

  public void Apply(LookupFieldDelta delta) {
    fields.TryGetValue(delta.Field, out var existing);
    fields[delta.Field] = existing + delta.Delta;
  }
}
