/*
 * The result of loading local data: loaded, migrated, incompatible or corrupt.
 */
namespace QuariRen.Core;

public enum LocalLoadStatus
{
    Loaded = 0,
    Migrated = 1,
    Incompatible = 2,
    Corrupt = 3,
}
