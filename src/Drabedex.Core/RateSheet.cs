namespace Drabedex.Core;

// A rate of tax and the dates it applies between; To is null while it holds.
public sealed record TaxRate(long Id, decimal Rate, DateOnly From, DateOnly? To, string Note);

// A compensation cess, as a percentage and a charge per unit, and the dates it applies between.
public sealed record CessRate(long Id, string Name, decimal Pct, decimal PerUnit, DateOnly From, DateOnly? To);
