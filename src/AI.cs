// Namespace that Agent/Janitor.cs imports; it holds no types.
namespace AI { }
