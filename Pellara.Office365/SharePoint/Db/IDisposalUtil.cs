/*
 * Disposable contract that also reports whether the work succeeded.
 */
using System;

namespace Pellara.Office365.SharePoint.Db
{
    public interface IDisposalUtil:IDisposable
    {
        bool IsSuccess { get; set; }
    }
}
