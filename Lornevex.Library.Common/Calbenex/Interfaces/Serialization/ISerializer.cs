/*
 * Declares turning a value of T into its string form.
 */
namespace Calbenex.Interfaces.Serialization;

public interface ISerializer<T>
{
    string Serialize(T value);
}
