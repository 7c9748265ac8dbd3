namespace IxdeRix.Serial;

/// <summary>En aflæst vægt: værdi, enhed, stabilitet og den rå linje.</summary>
public sealed record WeightReading(decimal Value, string Unit, bool Stable, string Raw);
