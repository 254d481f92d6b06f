/*
 * Contract for converting a managed object to and from native struct TMarsh and for releasing that
 * struct.
 */
namespace AsyncClient.DataTypes.Simplest
{
    public interface IDataMarshal<TMarsh>
    {
        bool MarshalObject(ref TMarsh marshal);

        bool UnmarshalObject(TMarsh marshal);

        bool ReleaseObject(ref TMarsh marshal);
    }
}
