/*
 * Chooses whether a sub-view shows nothing, sub-nodes or items.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum SubView { None, SubNodes, Items }
}
