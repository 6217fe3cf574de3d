// Namespace that SatisfactionRating.cs imports; it holds no types.
namespace Airports { }
