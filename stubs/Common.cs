// Stand-in for the maker's shared helper library, which no registry serves: only the members
// that this library calls.
namespace Quasar.Common;

public static class Extensions
{
    public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();

    public static bool IsNull(this object? value) => value is null;
}
