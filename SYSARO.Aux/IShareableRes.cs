/*
 * Resource that SharedRes holds with Hold and releases with Drop or DropAsync.
 */
namespace SYSARO.Aux;

public interface IShareableRes
{
    void Hold();
    void Drop();
    ValueTask DropAsync();
}
