/*
 * Defines two abstract contracts for loading SharePoint client objects from a site URL: one for a
 * single object of type T and one for a collection of T. Each subclass supplies the property
 * expressions to request and a hook that runs over the loaded result.
 */
using Pellara.Office365.SharePoint.Context;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public abstract class ClientObjectBusiness<T>
        where T : ClientObject
    {
        /// <summary>
        /// Set only by the internal constructor; it stays null when the protected parameterless
        /// constructor is used.
        /// </summary>
        internal SharePointClientContext _context;

        protected ClientObjectBusiness()
        { }

        internal ClientObjectBusiness(SharePointClientContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Subclasses load the object at url and request the properties listed in Properties.
        /// </summary>
        public abstract T LoadClientObject(string url, params ClientObject[] parents);

        public abstract void BusinessForClientObject(T clientObject);

        protected abstract Expression<Func<T, object>>[] Properties { get; }
    }

    public abstract class ClientObjectCollectionBusiness<T>
        where T : ClientObject
    {
        public abstract IEnumerable<T> LoadClientObjectCollection(string url, params ClientObject[] parents);

        public abstract void BusinessForClientObjectCollection(IEnumerable<T> clientObjectCollections);

        protected abstract Expression<Func<T, object>>[] Properties { get; }
    }
}
