/*
 * Holds the wrapped SharePoint client object so that wrapper classes can expose it as
 * ClientObject.
 */
namespace Pellara.Office365.SharePoint.Network.Model
{
    public class ClientObjectBase<T>
    {
        public T ClientObject { get; set; }
        protected ClientObjectBase(T clientObject)
        {
            this.ClientObject = clientObject;
        }
    }
}
