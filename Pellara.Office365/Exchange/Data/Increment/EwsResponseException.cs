/*
 * Wraps per-item EWS failures as exceptions and collects the outcome of an export or import batch.
 * Each result sorts its error items into retry and no-retry lists using classifier delegates
 * supplied by the caller, and it also records a byte total and a suspend flag. CombineList folds
 * the results of other batches into one running result. The export result also keeps the items
 * that succeeded, and InitErrorData then moves any item that was never accounted for into the
 * retry list. The import result adds nothing to the shared base.
 */
using System.Linq;
using Pellara.Office365.Exchange.Ex;

namespace Pellara.Office365.Exchange.Data.Increment
{
    /// <summary>
    /// ews response error exception.
    /// </summary>
    public class EwsResponseException : Office365Exception
    {
        /// <summary>
        /// Only the item and message are set here, so Detail, ResponseClass and ErrorCode stay null
        /// unless the longer constructor is used.
        /// </summary>
        public EwsResponseException(IItemDataSync item, string message) : base(message)
        {
            Item = item;
        }

        /// <summary>
        /// Chains to the short constructor first, so Item is stored before the response fields are
        /// filled.
        /// </summary>
        public EwsResponseException(IItemDataSync item, string message, string responseClass, string detail, string errorCode) : this(item, message)
        {
            Detail = detail;
            ResponseClass = responseClass;
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; set; }
        public string Detail { get; set; }
        public IItemDataSync Item { get; set; }
        public string ResponseClass { get; set; }
    }

    /// <summary>
    /// Generic over the error type, so the same split and merge logic serves both export errors and
    /// import errors.
    /// </summary>
    public class EwsExportImportResult<T>
    {
        /// <summary>
        /// Each error item lands in exactly one list, chosen by isNeedRetry(item).IsRetry, and
        /// isNeedSuspend is invoked for every item on both branches. A null or empty errorItems
        /// never calls either delegate and leaves both lists empty with IsNeedSuspend false. For
        /// example, if three items answer true, false, true for retry, the first and third go to
        /// NeedRetryItems and the second goes to NoNeedRetryItems.
        /// </summary>
        public EwsExportImportResult(System.Collections.Generic.List<T> errorItems, ulong totalByteLength, System.Func<T, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedRetry, System.Func<T, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedSuspend)
        {
            // Because needSuspend is always true, "IsNeedSuspend || needSuspend" simply sets the
            // flag, and once one item asks to suspend the flag stays true.
            var needSuspend = true;
            TotalReadWriteBytes = totalByteLength;

            NeedRetryItems = new System.Collections.Generic.List<T>();
            NoNeedRetryItems = new System.Collections.Generic.List<T>();
            if (errorItems != null && errorItems.Count > 0)
            {
                foreach (var item in errorItems)
                {
                    if (isNeedRetry.Invoke(item).IsRetry)
                    {
                        NeedRetryItems.Add(item);
                        if (isNeedSuspend.Invoke(item).IsSuspend)
                        {
                            IsNeedSuspend = IsNeedSuspend || needSuspend;
                        }
                    }
                    else
                    {
                        NoNeedRetryItems.Add(item);
                        if (isNeedSuspend.Invoke(item).IsSuspend)
                        {
                            IsNeedSuspend = IsNeedSuspend || needSuspend;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// get error items
        /// </summary>
        /// <returns>error items</returns>
        public System.Collections.Generic.List<T> GetErrorItems()
        {
            // The capacity is presized to the combined count, and retry items come before no-retry
            // items in the returned copy.
            var errorItems = new System.Collections.Generic.List<T>(NeedRetryItems.Count + NoNeedRetryItems.Count);
            errorItems.AddRange(NeedRetryItems);
            errorItems.AddRange(NoNeedRetryItems);
            return errorItems;
        }

        /// <summary>
        /// need retry
        /// </summary>
        public System.Collections.Generic.List<T> NeedRetryItems { get; private set; }
        /// <summary>
        ///  not need retry
        /// </summary>
        public System.Collections.Generic.List<T> NoNeedRetryItems { get; private set; }

        /// <summary>
        /// total length of read and write length
        /// </summary>
        public ulong TotalReadWriteBytes { get; set; }

        /// <summary>
        /// This flag is set only in the constructor, so merging another result through CombineList
        /// does not carry that result's suspend flag over.
        /// </summary>
        public bool IsNeedSuspend { get; private set; }

        /// <summary>
        /// Appends through the static helper and returns this so calls can be chained.
        /// </summary>
        protected EwsExportImportResult<T> AddUnNeedRetryItems(System.Collections.Generic.List<T> noNeedRetryItems)
        {
            CombineList(NoNeedRetryItems, noNeedRetryItems);
            return this;
        }

        protected EwsExportImportResult<T> AddNeedRetryItems(System.Collections.Generic.List<T> needRetryItems)
        {
            CombineList(NeedRetryItems, needRetryItems);
            return this;
        }

        /// <summary>
        /// Combine list and 
        /// </summary>
        /// <param name="result"></param>
        /// <param name="isParentItem">whether child or parent,paerent do not need retry when failed</param>
        /// <returns></returns>
        public virtual EwsExportImportResult<T> CombineList(EwsExportImportResult<T> result, bool isParentItem)
        {
            // Merges another result into this one. Its byte total is added, and its no-retry items
            // are always appended. Its retry items are appended only when isParentItem is false,
            // so a parent's retry items are dropped from the merged result.
            AddSize(result.TotalReadWriteBytes);
            AddUnNeedRetryItems(result.NoNeedRetryItems);
            if (!isParentItem)
            {
                AddNeedRetryItems(result.NeedRetryItems);
            }
            return this;
        }

        /// <summary>
        /// Appends the items of des onto source in order when source is non-null. A null or empty
        /// des leaves source unchanged.
        /// </summary>
        protected static void CombineList<T0>(System.Collections.Generic.List<T0> source, System.Collections.Generic.List<T0> des)
        {
            if ((source == null || source.Count == 0))
            {
                if (des != null && des.Count > 0)
                {
                    if (source != null)
                    {
                        source.AddRange(des);
                    }
                    else
                    {
                        source = des;
                    }
                }
                return;
            }
            if (des != null && des.Count > 0)
            {
                source.AddRange(des);
                return;
            }
        }

        /// <summary>
        /// Adds to the running byte total so that merged results report the sum over all batches.
        /// </summary>
        protected EwsExportImportResult<T> AddSize(ulong totalWriteByteLength)
        {
            TotalReadWriteBytes += totalWriteByteLength;
            return this;
        }
    }

    /// <summary>
    /// The export result also tracks the items that were exported successfully, so that missing
    /// items can be found later.
    /// </summary>
    public class EwsExportResult : EwsExportImportResult<EwsResponseException>
    {
        public EwsExportResult(System.Collections.Generic.List<EwsResponseException> errorItems, System.Collections.Generic.List<IItemDataSync> successItems, ulong totalByteLength, System.Func<EwsResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> IsNeedRetry, System.Func<EwsResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedSuspend)
            : base(errorItems, totalByteLength, IsNeedRetry, isNeedSuspend)
        {
            // A null successItems becomes an empty list, so that later Select and AddRange calls
            // on SuccessItems never meet null.
            SuccessItems = successItems == null
              ? new System.Collections.Generic.List<IItemDataSync>(0)
              : successItems;
        }

        /// <summary>
        /// Passes an empty error list, so the classifier delegates are never invoked and only the
        /// byte total is set.
        /// </summary>
        private EwsExportResult(ulong maybeSize, System.Func<EwsResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> IsNeedRetry, System.Func<EwsResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedSuspend) : base(new System.Collections.Generic.List<EwsResponseException>(0), maybeSize, IsNeedRetry, isNeedSuspend)
        {
            SuccessItems = new System.Collections.Generic.List<IItemDataSync>(0);
        }

        /// <summary>
        /// Builds a result with no errors and no successes that carries only the given byte total.
        /// </summary>
        public static EwsExportResult NewTestResult(ulong maybeSize, System.Func<EwsResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> IsNeedRetry, System.Func<EwsResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedSuspend)
        {
            return new EwsExportResult(maybeSize, IsNeedRetry, isNeedSuspend);
        }

        public override EwsExportImportResult<EwsResponseException> CombineList(EwsExportImportResult<EwsResponseException> result, bool isParent)
        {
            // Success items are merged whether or not the other result is a parent, unlike retry
            // items in the base merge.
            base.CombineList(result, isParent);
            AddSuccessItems(result);
            return this;
        }

        /// <summary>
        /// success items.
        /// </summary>
        public System.Collections.Generic.List<IItemDataSync> SuccessItems { get; private set; }

        public EwsExportImportResult<EwsResponseException> AddSuccessItems(EwsExportImportResult<EwsResponseException> parentResult)
        {
            // The argument must really be an EwsExportResult, because the cast throws
            // InvalidCastException for any other subtype.
            CombineList(SuccessItems, ((EwsExportResult)parentResult).SuccessItems);
            return this;
        }

        /// <summary>
        /// if has some items miss, don't know whether dealed, add them to need retry.
        /// </summary>
        public void InitErrorData(System.Collections.Generic.IEnumerable<IItemDataSync> allItems)
        {
            // The three Id sets make each membership check constant time. For example, if allItems
            // is A, B, C, SuccessItems holds A and NoNeedRetryItems holds B, only C is wrapped and
            // added to NeedRetryItems.
            var successItems = new System.Collections.Generic.HashSet<string>(SuccessItems.Select(m => m.Id));
            var needRetryItems = new System.Collections.Generic.HashSet<string>(NeedRetryItems.Select(m=>m.Item.Id).ToList());
            var noNeedRetryItems = new System.Collections.Generic.HashSet<string>(NoNeedRetryItems.Select(m => m.Item.Id).ToList());
            foreach (var item in allItems)
            {
                if (!successItems.Contains(item.Id)
                    && !needRetryItems.Contains(item.Id)
                    && !noNeedRetryItems.Contains(item.Id))
                {
                    // The wrapper has an empty message and no response details, which marks it as
                    // an item whose outcome is unknown.
                    var eItem = new EwsResponseException(item, string.Empty);
                    NeedRetryItems.Add(eItem);
                    // Recording the Id prevents a second retry entry when allItems repeats the
                    // same Id.
                    needRetryItems.Add(eItem.Item.Id);
                }
            }
        }
    }

    /// <summary>
    /// ews response error exception.
    /// </summary>
    public class EwsImportResponseException : Office365Exception
    {
        public EwsImportResponseException(string message) : base(message)
        {
        }

        /// <summary>
        /// Stores the import item status together with the index passed by the caller.
        /// </summary>
        public EwsImportResponseException(ImportItemStatus item, string message, int index) : base(message)
        {
            Item = item;
            Index = index;
        }

        /// <summary>
        /// Chains to the constructor that sets Item and Index, then fills the response fields.
        /// </summary>
        public EwsImportResponseException(ImportItemStatus item, string message, string responseClass, string detail, string responseCode, int index) : this(item, message, index)
        {
            Detail = detail;
            ResponseClass = responseClass;
            ResponseCode = responseCode;
            Index = index;
        }

        public string ResponseCode { get; set; }
        public string Detail { get; set; }
        public ImportItemStatus Item { get; set; }
        public string ResponseClass { get; set; }
        public int Index { get; set; }
    }

    /// <summary>
    /// Inherits the base split of error items into retry and no-retry lists, and has no success
    /// list.
    /// </summary>
    public class EwsImportResult : EwsExportImportResult<EwsImportResponseException>
    {
        public EwsImportResult(System.Collections.Generic.List<EwsImportResponseException> errorItems, ulong totalByteLength, System.Func<EwsImportResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedRetry, System.Func<EwsImportResponseException, Exchange.EwsApi.Ex.ExceptionHandleData> isNeedSuspend)
            : base(errorItems, totalByteLength, isNeedRetry, isNeedSuspend)
        {
        }
    }
}
