/*
 * Wraps a native connector library in a managed client. Requests go to the library as numbered
 * commands, and its replies come back through one callback that is turned into .NET events. The
 * constructor builds three delegates and their function pointers. Open, or the string constructor,
 * hands those pointers to the library, and Connect must then succeed before any posting method
 * will run. Each posting method copies a managed object into an unmanaged block, calls _post
 * through a thread-pool delegate, and frees the block when that call returns. Replies enter
 * through GetQuery, where TranslateQuery decodes the pointers by command number, raises the
 * matching event and returns its QueryState to the library as a byte, while the library can also
 * pull bytes from InputStream through ReadStream and GetStreamLength.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes;
using AsyncClient.Exceptions;
using AsyncClient.DataTypes.Simplest;
using AsyncClient.DataTypes.Full;
using System.Threading;
using AsyncClient.SearchSystem;
using System.IO;

namespace AsyncClient
{
	/// <summary>
	/// Работа с подключением к Диспетчеру ПО
	/// </summary>
	public class AsyncClient
	{
		#region DllImports
		/// <summary>
		/// Название библиотеки для импорта
		/// </summary>
		public const string DllName = "DspchConnector.dll";

        /// <summary>
        /// Function pointers made in the constructor from the delegate fields further down. Every
        /// Open call and the string constructor give these same three pointers to the library.
        /// </summary>
        private IntPtr _onGetQueryPtr = IntPtr.Zero;
        private IntPtr _readExternalStreamPtr = IntPtr.Zero;
        private IntPtr _getExternalStreamLengthPtr = IntPtr.Zero;

		/// <summary>
		/// Receives the connection file name as a BSTR, plus the pointer the library later calls
		/// with every reply. The client calls it before _setExternalDataSource and before Connect.
		/// </summary>
		[DllImport(DllName, EntryPoint = "_init")]
		private static extern void _init([MarshalAs(UnmanagedType.BStr)]string dspchName, IntPtr callBack);

		/// <summary>
		/// Called only from Close, only while the client is inited, and after any disconnect.
		/// </summary>
		[DllImport(DllName, EntryPoint = "_free")]
		private static extern void _free();

		/// <summary>
		/// Its result decides whether Connect marks the client as connected.
		/// </summary>
		[DllImport(DllName, EntryPoint = "_connect")]
		private static extern bool _connect();

		[DllImport(DllName, EntryPoint = "_disconnect")]
		private static extern bool _disconnect();

		/// <summary>
		/// Every asynchronous request ends here through PostQuery. pParam is either zero or an
		/// unmanaged block that the posting helper frees once this call has returned.
		/// </summary>
		[DllImport(DllName, EntryPoint = "_post")]
		private static extern void _post(UInt32 cmd, IntPtr pParam);

		/// <summary>
		/// GetFileExtensions calls this twice: first with size 0 to learn the count and the
		/// pointer, then again with that count after the strings have been copied out.
		/// </summary>
		[DllImport(DllName, EntryPoint = "_getFileExtensions")]
		private static extern int _getFileExtensions(ref IntPtr extensions, int size);

		[DllImport(DllName, EntryPoint = "_getProductCode")]
		private static extern int _getProductCode();

        /// <summary>
        /// The name and the returned value both travel as BSTRs. The boolean result goes straight
        /// back to the caller of GetProductString.
        /// </summary>
        [DllImport(DllName, EntryPoint = "_getProductString")]
        private static extern bool _getProductString([MarshalAs(UnmanagedType.BStr)] string strName, [MarshalAs(UnmanagedType.BStr)] ref string value);


        /// <summary>
        /// The two pointers lead back to ReadStream and GetStreamLength, so the library reads
        /// whatever Stream InputStream holds at the moment of each call.
        /// </summary>
        [DllImport(DllName, EntryPoint = "_setExternalDataSource")]
        private static extern void _setExternalDataSource(IntPtr readFunc, IntPtr lengthFunc);
		#endregion

		#region DLL higher level imports
		/// <summary>
		/// Включить или выключить логгирование
		/// </summary>
		/// <param name="Logging">0 - выключить, 1 - включить</param>
		[DllImport(DllName, EntryPoint = "_SetLogging")]
		static extern void _SetLogging(int Logging);			// Логгирование

		/// <summary>
		/// Получить перечень иконок из библиотеки ресурсов
		/// </summary>
		/// <param name="icons">Массив для заполнения</param>
		/// <param name="maxCount">Максимальное число элементов в массиве</param>
		/// <returns>Фактическое число элементов в массиве</returns>
		[DllImport(DllName, EntryPoint = "_getIconList")]
		private static extern int _getIconList(IntPtr icons, int maxCount);

		/// <summary>
		/// Получить список разделов
		/// </summary>
		/// <param name="input">Входнные параметры</param>
		/// <param name="output">Выходные параметры</param>
		[DllImport(DllName, EntryPoint = "_getPartitions")]
		private static extern void _getPartitions(IntPtr input, ref IntPtr output);

		/// <summary>
		/// Освободить ресурс, полученный из _getPartitions
		/// </summary>
		/// <param name="table">Таблица разделов</param>
		[DllImport(DllName, EntryPoint = "_freePartitions")]
		private static extern void _freePartitions(IntPtr table);

		/// <summary>
		/// Получить версию библиотеки
		/// </summary>
		/// <returns>Возвращает версию</returns>
		[DllImport(DllName, EntryPoint = "_getDllVersion")]
		private static extern int _getDllVersion();

        /// <summary>
        /// Обертка над процедурой получения признаков функционала
        /// </summary>
        /// <param name="feature">Указатель на данные</param>
        [DllImport(DllName, EntryPoint = "_getProducFeatures")]
        private static extern void _getProducFeatures(ref IntPtr feature);
        /// <summary>
        /// Освобождение памяти, выделенной в _getProducFeatures
        /// </summary>
        /// <param name="feature">Адрес, полученный из _getProducFeatures</param>
        [DllImport(DllName, EntryPoint = "_freeProducFeatures")]
        private static extern void _freeProducFeatures(IntPtr feature);

        /// <summary>
        /// Do search
        /// </summary>
        /// <param name="query">Запрос</param>
        /// <returns>Count of searched elements</returns>
        [DllImport(DllName, EntryPoint = "_doSearch")]
        private static extern int _doSearch(IntPtr query);

        /// <summary>
        /// Освободить ресурс, полученный из _getNextSearchValueEx
        /// </summary>
        /// <param name="objInfo"></param>
        [DllImport(DllName, EntryPoint = "_freeObjectInfo")]
        private static extern void _freeObjectInfo(IntPtr objInfo);

        /// <summary>
        /// Execute after search done
        /// </summary>
        /// <param name="objInfo"></param>
        [DllImport(DllName, EntryPoint = "_freeSearchResult")]
        private static extern void _freeSearchResult(IntPtr objInfo);

        /// <summary>
        /// Get the first found element of search result
        /// </summary>
        /// <param name="objInfo"></param>
        /// <returns></returns>
        [DllImport(DllName, EntryPoint = "_getNextSearchValueEx")]
        private static extern bool _getNextSearchValueEx(ref IntPtr objInfo);

        /// <summary>
        /// Get the count of reading messages
        /// </summary>
        /// <returns></returns>
        [DllImport(DllName, EntryPoint = "_getIndexedMessagesCountForCurrentSearch")]
        private static extern int _getIndexedMessagesCountForCurrentSearch();

		#endregion

		#region Делегаты
		/// <summary>
		/// Сообщение о завершении инициализации
		/// </summary>
		public event EmptyDelegate OnInitFinish;

		/// <summary>
		/// Сообщение о завершении восановления
		/// </summary>
        public event EmptyDelegate OnReInitFinish;

		/// <summary>
		/// Сообщение о завершении прерывания
		/// </summary>
		public event CancelFinishDelegate OnCancelFinish;

		/// <summary>
		/// Сообщение при получении корневого элемента
		/// </summary>
		public event GetTreeRootDelegate OnGetTreeRoot;

		/// <summary>
		/// Сообщение о получении корневого слоя
		/// </summary>
		public event EmptyDelegate OnGetRootLayer;

		/// <summary>
		/// Сообщение при получении объектов нижнего уровня 
		/// </summary>
		public event ObjIdDelegate OnGetSubLayer;

		/// <summary>
		/// Сообщение при получении числа объектов нижнего уровня
		/// </summary>
		public event CountDelegate OnGetSubCnt;

		/// <summary>
		/// Сообщение при получении объекта
		/// </summary>
		public event NodeDelegate OnGetNode;

		/// <summary>
		/// Сообщение при получении списка объектов
		/// </summary>
		public event NodesDelegate OnGetNodes;

		/// <summary>
		/// Сообщение о чтении объектов
		/// </summary>
		public event ObjIdDelegate OnNodesRead;

		/// <summary>
		/// Сообщение при получении элементов
		/// </summary>
		public event ObjIdDelegate OnGetItems;

		/// <summary>
		/// Сообщение при получении элемента
		/// </summary>
		public event ItemDelegate OnGetItem;

        /// <summary>
        /// Сообщение при получении объекта поиска
        /// </summary>
        public event ItemDelegate OnGetSearchItem;

		/// <summary>
		/// Сообщение о получении количества элементов
		/// </summary>
		public event CountDelegate OnGetItemsCnt;

		/// <summary>
		/// Сообщение о получении данных объекта
		/// </summary>
		public event DataDelegate OnGetDataNode;

		/// <summary>
		/// Сообщение о получении данных элемента
		/// </summary>
		public event DataDelegate OnGetDataItem;

		/// <summary>
		/// Сообщение о получении слов подсветки
		/// </summary>
		public event HighlightedWordsDelegate OnGetHighlightedWords;

		/// <summary>
		/// Сообщение о получении XML-данных элемента
		/// </summary>
		public event DataDelegate OnGetItemXMLData;

		/// <summary>
		/// Сообщение о чтении элементов
		/// </summary>
		public event ObjIdDelegate OnItemsRead;

		/// <summary>
		/// Сообщение о чтении элементов страницами
		/// </summary>
		public event ItemPageDelegate OnItemsPageRead;

		/// <summary>
		/// Сообщение о получении иерархии
		/// </summary>
		public event HierarchyDelegate OnGetHierarchy;

		/// <summary>
		/// Сообщение о старте поиска
		/// </summary>
		public event SearchDelegate OnStartSearch;

		/// <summary>
		/// Сообщение о завершении поиска
		/// </summary>
		public event EmptyDelegate OnEndSearch;

		/// <summary>
		/// Сообщение о изменении оставшихся для индексации файлов
		/// </summary>
		public event IndexDelegate OnIndexChanged;

		/// <summary>
		/// Сообщение о завершении индексации файла
		/// </summary>
		public event EmptyDelegate OnEndIndexFile;

		/// <summary>
		/// Сообщение о завершении восстановления
		/// </summary>
        public event EmptyDelegate OnRecoverFinish;

		/// <summary>
		/// Сообщение о изменении состояния процесса
		/// </summary>
		public event ProgressDelegate OnProgressChange;

        /// <summary>
        /// Progress event
        /// </summary>
        public event ProgressExDelegate OnProgressExChange;

		/// <summary>
		/// Сообщение о получении негласной записи
		/// </summary>
		public event StringDelegate OnGetSilentStatus;

		/// <summary>
		/// Сообщение о получении статуса повреждениия
		/// </summary>
		public event CorruptionDelegate OnCorruptionChange;

		/// <summary>
		/// Сообщение о необходимости показать пользователю информацию
		/// </summary>
		public event NotifyDelegate OnNotify;

        /// <summary>
        /// Сообщение об общей команде
        /// </summary>
        public event CommandDelegate OnCommand;

		/// <summary>
		/// Сообщение о необходимости показать пользовательскую форму
		/// </summary>
		public event FormDelegate OnShowForm;

		/// <summary>
		/// Сообщение о окончании фонового построения индекса
		/// </summary>
		public event RealtimeIndexEndDelegate OnRealtimeIndexEnd;

		/// <summary>
		/// Сообщение о гласной  негласной записи активному оператору
		/// </summary>
		public event EmptyDelegate OnSilentNdr;

		/// <summary>
		/// Raised from TranslateQuery for command 48, the same number GetParams posts, with a
		/// ParamList decoded from lParam.
		/// </summary>
		public event ParamsListDelegate OnGetParams;

		/// <summary>
		/// Raised for command 82, the number GetInjectionData posts, with an InjectionData decoded
		/// from lParam.
		/// </summary>
		public event InjectionDataDelegate OnGetInjectionData;

		/// <summary>
		/// Raised for command 83, the number GetCreationScript posts, with the object id from
		/// lParam and a string read from hParam.
		/// </summary>
		public event CreationScriptDelegate OnGetCreationScript;

#region прототипы методов
		/// <summary>
		/// Signature of the single callback handed to _init. The library receives the QueryState
		/// returned by the handler in byte form.
		/// </summary>
		protected delegate byte OnGetQuery(UInt32 cmd, IntPtr lParam, IntPtr hParam);
        /// <summary>
        /// Invoked with BeginInvoke, so _post runs on a thread-pool thread and the posting method
        /// returns at once.
        /// </summary>
        protected delegate void PostQueryDelegate(UInt32 cmd, IntPtr dataPtr);

        /// <summary>
        /// Signature the library calls to pull data: copy up to bytesToRead bytes from the given
        /// offset into buffer and return how many were copied.
        /// </summary>
        protected delegate uint ReadExternalStream(IntPtr buffer, uint bytesToRead, UInt64 offset);
        /// <summary>
        /// Signature the library calls to learn the total byte length of the external data.
        /// </summary>
        protected delegate ulong GetExternalStreamLength();

		/// <summary>
		/// Every public event delegate returns a QueryState, which TranslateQuery passes back to
		/// the library. When no handler is attached, QueryState.Free is returned instead.
		/// </summary>
		public delegate QueryState EmptyDelegate();
		public delegate QueryState CancelFinishDelegate(bool stopParse, bool stopRecover);
		public delegate QueryState GetTreeRootDelegate(NodeInfo root, string fname);
		public delegate QueryState ObjIdDelegate(ObjId obj);
		public delegate QueryState CountDelegate(ObjId obj, int count);
		public delegate QueryState NodeDelegate(NodeInfo node);
		public delegate QueryState NodesDelegate(List<NodeInfo> node);
		public delegate QueryState ItemDelegate(ItemInfo item);
		public delegate QueryState DataDelegate(ObjId obj, DataInfo data);
		public delegate QueryState ItemPageDelegate(ItemPage page);
		public delegate QueryState ProgressDelegate(Progress data);
        public delegate QueryState ProgressExDelegate(ProgressEx data);
		public delegate QueryState CorruptionDelegate(Corruption data);
		public delegate QueryState NotifyDelegate(Notify data);
		public delegate QueryState FormDelegate(UserForm form);
		public delegate QueryState StringDelegate(string msg);
		public delegate QueryState HierarchyDelegate(ObjId obj, string fullPath, List<NodeInfo> nodes);
		public delegate QueryState CommandDelegate(UInt32 cmd, IntPtr lParam, IntPtr hParam);
		public delegate QueryState RealtimeIndexEndDelegate(IndexTask info);
		public delegate QueryState SetLogging(int Logging);	// callback, устанавливаемый в закрытых объектах
		/// <summary>
		/// Делегат для обработки начала поиска
		/// </summary>
		public delegate QueryState SearchDelegate(Searcher searcher);
		/// <summary>
		/// Receives the fields of an IndexInfo that TranslateQuery has already unpacked: files
		/// left, total and indexed counts, a text and the full flag.
		/// </summary>
		public delegate QueryState IndexDelegate(int indexLeft, UInt64 total, UInt64 indexed, string text, bool isFull);
		public delegate QueryState ParamsListDelegate(ParamList paramList);
		public delegate QueryState InjectionDataDelegate(InjectionData data);
		public delegate QueryState CreationScriptDelegate(ObjId obj, string script);
		public delegate QueryState HighlightedWordsDelegate(FindQuery query, HighlightedWords data);
#endregion
#endregion

		/// <summary>
		/// These fields keep the callback delegates reachable. A pointer from
		/// Marshal.GetFunctionPointerForDelegate does not keep its delegate alive, so without these
		/// fields the library could be left holding pointers to collected delegates.
		/// </summary>
		private OnGetQuery _onGetQuery;
        private ReadExternalStream _readExternalStream;
        private GetExternalStreamLength _getExternalStreamLength;

        /// <summary>
        /// Read by ReadStream and measured by GetStreamLength. While it is null, both of them
        /// return 0.
        /// </summary>
        private Stream _stream;

		#region Конструкторы и Деструкторы
		/// <summary>
		/// Конструктор класса
		/// </summary>
		public AsyncClient()
		{
			// Events start without subscribers, so any reply that arrives before a handler is
			// attached gets QueryState.Free.
			ResetEvents();

			// The pointers must exist before _init or _setExternalDataSource is called, because
			// Open and the string constructor pass them on.
			_onGetQuery = this.GetQuery;
			_onGetQueryPtr = Marshal.GetFunctionPointerForDelegate(_onGetQuery);

            _readExternalStream = this.ReadStream;
            _readExternalStreamPtr = Marshal.GetFunctionPointerForDelegate(_readExternalStream);

            _getExternalStreamLength = this.GetStreamLength;
            _getExternalStreamLengthPtr = Marshal.GetFunctionPointerForDelegate(_getExternalStreamLength);

            // A client made by this constructor is neither inited nor connected. Open must be
            // called before Connect or before any wrapper that checks IsInited.
            _isConnected = false;
			_isInited = false;

            _stream = null;
		}

		/// <summary>
		/// Конструктор класса
		/// </summary>
		/// <param name="dspchName">Файл для полключения (cube.edb)</param>
		public AsyncClient(string dspchName)
			: this()
		{
			// Same sequence as Open: the library gets the reply callback first, then the read and
			// length pair, and only after that is the client marked inited.
			_init(dspchName, _onGetQueryPtr);
            _setExternalDataSource(_readExternalStreamPtr, _getExternalStreamLengthPtr);
            _isInited = true;
		}

		/// <summary>
		/// Функция открытия библиотеки DspchConnector
		/// </summary>
		/// <param name="dspchName">Файл для полключения (cube.edb)</param>
		public void Open(string dspchName)
		{
			// A repeated Open calls _init again with the same callback pointer and keeps _isInited
			// true.
			_init(dspchName, _onGetQueryPtr);
            _setExternalDataSource(_readExternalStreamPtr, _getExternalStreamLengthPtr);
            _isInited = true;
		}

		/// <summary>
		/// Включить или выключить режим логгирования процесса
		/// </summary>
		/// <param name="Logging">режим отладки</param>
		/// 0 - выключить
		/// 1 - включить
		public void SetDebugLevel(int Logging)
		{
			// Needs only an inited client, not a connected one.
			if (!IsInited)
				throw new DspchException("Client not inited");
			_SetLogging(Logging);
		}

		/// <summary>
		/// Закрыть подключение
		/// </summary>
		public void Close()
		{
			// Close never throws. Both catch blocks swallow any failure from _disconnect or _free,
			// and the finally block marks the client as not inited in every case. Event
			// subscriptions and InputStream are left as they are.
			try
			{
				if (_isInited)
				{
					// Disconnects directly here, without the filter reset, cancel and timed thread
					// that Disconnect uses.
					if (_isConnected)
					{
						_disconnect();
						_isConnected = false;
					}
					_free();
				}
			}
			catch (ApplicationException)
			{ }
			catch
			{ }
			finally
			{
				_isInited = false;
			}
		}

		#endregion

		#region DLL Wrappers
		/// <summary>
		/// Обертка для получения расширений файлов
		/// </summary>
		/// <returns>Расширения разделов DB</returns>
		public List<string> GetFileExtensions()
		{
			if (!IsInited)
				throw new DspchException("Client not inited");

			// Returns null, not an empty list, when the library reports no extensions or leaves
			// the pointer at zero.
			IntPtr extensions = IntPtr.Zero;
			List<string> ret = null;
			int count = _getFileExtensions(ref extensions, 0);

			if (count > 0 && extensions != IntPtr.Zero)
			{
				// The strings are copied into a managed list before the second native call, which
				// is given the count just reported.
				ret = MarshalHelper.GetStringList(extensions, count);
				_getFileExtensions(ref extensions, count);
			}

			return ret;
		}

		/// <summary>
		/// Обертка для получения типа продукта
		/// </summary>
		/// <returns>Тип продукта</returns>
		public int GetProductCode()
		{
			if (!IsInited)
				throw new DspchException("Client not inited");
			return _getProductCode();
		}

        /// <summary>
        /// Набор свойств приложения
        /// </summary>
        /// <param name="strName">Имя свойства</param>
        /// <param name="strValue">Значение свойства</param>
        /// <returns>true - свойство найдено</returns>
        public bool GetProductString(string strName, ref string strValue)
        {
            if (!IsInited)
                throw new DspchException("Client not inited");

            // strValue is passed by reference, so on return it holds whatever value the library
            // wrote.
            return _getProductString(strName, ref strValue);
        }

		/// <summary>
		/// Подключиться к диспетчеру
		/// </summary>
		/// <returns>Результат выполнения</returns>
		public bool Connect()
		{
			// A failed _connect leaves _isConnected false, so every posting wrapper keeps throwing
			// "Client not connected".
			if (!IsInited)
				throw new DspchException("Client not inited");
			if (!_connect())
				return false;
			_isConnected = true;
			return true;
		}

		/// <summary>
		/// Отключиться от диспетчера
		/// </summary>
		private void DisconnectThread()
		{
			// Runs on its own thread so Disconnect can put a time limit on waiting for it.
			_disconnect();
		}

		/// <summary>
		/// Отключиться от диспетчера
		/// </summary>
		/// <returns>Результат выполнения</returns>
		public bool Disconnect()
		{
			// Disconnecting a client that is not inited or not connected does nothing and still
			// reports true.
			if (!IsInited || !IsConnected)
				return true;

            try
            {
			    // Перед тем как отключится нужно сбросить фильтр
			    // Отправляем фильтр -1, чтобы гарантировать, что мы получим максимальное число объектов
			    int fil = -1;
			    // -1 converted to UInt64 becomes 18446744073709551615, a value with all 64 bits
			    // set.
			    SetFilter((UInt64)fil);
			    // После этого необходимо прервать чтение при помощи Cancel
			    Cancel(true, true);
			    // Если вызывать _disconnect из Non-GUI приложения, то
			    // будет блокировка до того момента, пока текущая операция парсинга не закончится
			    // Поэтому вызываем _disconnect из отдельного потока и ждем его 4 секунды
			    // Если не успеет за 4 секунды, то продолжаем и все закрываем
			    Thread DisconnectThread = new Thread(this.DisconnectThread);
			    DisconnectThread.Start();
			    // Join returns after at most 4000 ms whether or not _disconnect has finished. The
			    // thread is not stopped, so it may still be running when _isConnected is cleared.
			    DisconnectThread.Join(4000);
            }
            catch (ApplicationException)
            { }
            catch
            { }

			// Reached even when the filter, cancel or thread steps throw, so the result is always
			// true and the client is always marked disconnected.
			_isConnected = false;
			return true;
		}

		/// <summary>
		/// Получить версию программы модуля построения индекса
		/// </summary>
		/// <returns>Версия</returns>
		public int GetDllVersion()
		{
			if (!IsInited)
				throw new DspchException("Client not inited");
			return _getDllVersion();
		}

        /// <summary>
        /// Свойства доступного функционала
        /// </summary>
        /// <returns>доступный функциона</returns>
		public ProductFeatures GetProductFeature()
		{
			if (!IsInited)
				throw new DspchException("Client not inited");

            // If the library leaves ptr at zero, DecodePtr returns a ProductFeatures built by its
            // default constructor.
            IntPtr ptr = IntPtr.Zero;
            _getProducFeatures(ref ptr);
            ProductFeatures feature = DecodePtr<ProductFeatures, mProducFeature>(ptr);
            // Freed only after DecodePtr has read the block; swapping these two steps would read
            // memory that has already been released.
            _freeProducFeatures(ptr);
            return feature;
		}
		#endregion

		#region DLL Higher-Level wrappers
		public virtual List<int> GetIconList()
		{
			if (!IsInited)
				throw new DspchException("Client not inited");
			IntPtr dataPtr;
			const int MaxCount = 255;

			// Fixed buffer of 255 UInt32 slots at 4 bytes each, 1020 bytes in all. The library is
			// told this maximum and returns the real count; a count of 0 or less gives null.
			dataPtr = Marshal.AllocHGlobal(sizeof(UInt32) * MaxCount);
			int count = _getIconList(dataPtr, MaxCount);
			List<int> ret = null;

			if (count > 0)
				ret = MarshalHelper.GetIntList(dataPtr, count);

			// Freed after the ints have been copied into the managed list.
			Marshal.FreeHGlobal(dataPtr);
			return ret;
		}

		/// <summary>
		/// The table passed in is both the request and, on return, replaced by a new TableEx
		/// decoded from the library's answer. If the answer pointer is zero, the caller gets a
		/// default-constructed TableEx.
		/// </summary>
		public virtual void GetPartitions(ref TableEx table)
		{
			if (!IsInited)
				throw new DspchException("Client not inited");

			mTableEx tableSimple = new mTableEx();
			table.MarshalObject(ref tableSimple);

			IntPtr retPtr = IntPtr.Zero;
			// The request travels as an unmanaged copy made by GetPtr. The reply pointer belongs
			// to the library and is handed back through _freePartitions after it has been decoded.
			_getPartitions(GetPtr(tableSimple), ref retPtr);
			table = DecodePtr<TableEx, mTableEx>(retPtr);
			_freePartitions(retPtr);
		}

		public virtual void Init(Init initParam)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// Only queues CmdInit. Completion is reported later, when the library calls back with
			// the same command and TranslateQuery raises OnInitFinish.
			new PostHelper<global::AsyncClient.DataTypes.Full.Init, global::AsyncClient.DataTypes.Simplest.mInit>((uint)QueryCmdConsts.CmdInit, initParam).Post();
		}

        public virtual void Cancel(bool stopParse, bool stopRecover)
        {
            if (!IsConnected)
                throw new DspchException("Client not connected");

            
            // Builds the Cancel object for the caller. The answer under CmdCancel is decoded back
            // into StopParse and StopRecover for OnCancelFinish.
            Cancel cancel = new Cancel() { StopParse = stopParse, StopRecover = stopRecover };
            new PostHelper<global::AsyncClient.DataTypes.Full.Cancel, global::AsyncClient.DataTypes.Simplest.mCancel>((uint)QueryCmdConsts.CmdCancel, cancel).Post();
        }

		public virtual void Cancel(Cancel cancel)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.Cancel, global::AsyncClient.DataTypes.Simplest.mCancel>((uint)QueryCmdConsts.CmdCancel, cancel).Post();
		}

		public virtual void SetFilter(ulong filter)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// The 64-bit filter is copied into an 8-byte unmanaged block by PostLongHelper.
			new PostLongHelper((uint)QueryCmdConsts.CmdSetFilter, filter).Post();
		}

		public virtual void ShowOpenPartitionDialog()
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			PostNoParam((uint)QueryCmdConsts.CmdOpenDiscForm);
		}

		public virtual void GetTreeRoot(string fname)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// fname is sent as a BSTR. The answer raises OnGetTreeRoot with the root node from
			// lParam and a string from hParam.
			new PostStringHelper((uint)QueryCmdConsts.CmdGetTreeRoot, fname).Post();
		}

		public virtual void GetRootLayer()
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			PostNoParam((uint)QueryCmdConsts.CmdGetRootLayer);
		}

		public virtual void GetSubLayer(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// Like the other ObjId requests, this only queues the command. The result comes back
			// later through the CmdGetSubLayer case of TranslateQuery and raises OnGetSubLayer.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetSubLayer, obj).Post();
		}

		public virtual void GetSubCnt(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// The answer raises OnGetSubCnt with the id from lParam and an int read from hParam.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetSubCnt, obj).Post();
		}

		public virtual void GetItems(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetItems, obj).Post();
		}

		public virtual void GetItemsCnt(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetItemsCnt, obj).Post();
		}

		public virtual void GetSearchItem(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// The answer uses the case shared by CmdGetItem and CmdGetItemSearch and goes to
			// OnGetSearchItem, not to OnGetItem.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetItemSearch, obj).Post();
		}

		public virtual void Recover(Recover recover)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// The answer arrives under CmdRecover and raises OnRecoverFinish, without any decoded
			// data.
			new PostHelper<global::AsyncClient.DataTypes.Full.Recover, global::AsyncClient.DataTypes.Simplest.mRecover>((uint)QueryCmdConsts.CmdRecover, recover).Post();
		}

		public virtual void GetDataNode(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetDataNode, obj).Post();
		}

		public virtual void GetHighlightedWords(FindQuery obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// Posted under the bare number 84, which TranslateQuery also handles: it decodes a
			// FindQuery from lParam and HighlightedWords from hParam for OnGetHighlightedWords.
			new PostHelper<FindQuery, global::AsyncClient.DataTypes.Simplest.mFindQuery>(84, obj).Post();
		}

		public virtual void GetDataItem(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetDataItem, obj).Post();
		}

		/// <summary>
		/// Язык приложения был изменен, и его нужно перечитать из реестра
		/// </summary>
		/// <param name="obj">null</param>
		public virtual void LanguageChanged(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// Posted under 85. TranslateQuery has no case for 85, so any reply under that number
			// falls through to OnCommand.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>(85, obj).Post();
		}

		public virtual void GetItemXMLData(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// Number 27 matches the TranslateQuery case that raises OnGetItemXMLData with an id
			// and a DataInfo.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>(27, obj).Post();
		}

		public virtual void SendFormCommand(UInt32 cmd, UserForm form)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");


			// The command comes from the caller, so the same UserForm marshaling serves any form
			// command.
			new PostHelper<global::AsyncClient.DataTypes.Full.UserForm, global::AsyncClient.DataTypes.Simplest.mUserForm>(cmd, form).Post();
		}

		public virtual void BubbleClick()
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			PostNoParam((uint)QueryCmdConsts.InfBubbleClick);
		}

		public virtual void GetItemsFirstPage(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// The four page methods differ only in the command they send.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.GetItemsPageFirst, obj).Post();
		}

		public virtual void GetItemsNextPage(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.GetItemsPageNext, obj).Post();
		}

		public virtual void GetItemsLastPage(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.GetItemsPageLast, obj).Post();
		}

		public virtual void GetItemsPrevPage(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.GetItemsPagePrev, obj).Post();
		}

		public virtual void GetHierarchy(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");

			// The reply under CmdGetPath is decoded as an ObjectPath and split into id, path and
			// node list for OnGetHierarchy.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>((uint)QueryCmdConsts.CmdGetPath, obj).Post();
		}

		/// <summary>
		/// Перестроить индекс сообщений
		/// </summary>
		/// <param name="indexAction">Тип действия 0 - действие, определяемое системой; 1 - преструирование индекса, 2 - предоставить выбор, 4 - добавление сообщений в индекс</param>
		public virtual void RestartIndex(Int32 indexAction)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// The Int32 is widened to UInt64 and written as 8 bytes, so 4 is sent as 4. Number 44
			// is also the TranslateQuery case that raises OnEndIndexFile.
			new PostLongHelper(44, (UInt64)indexAction).Post();
		}

		public virtual void StartRealtimeIndex(IndexTask task)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// Number 46 matches the case that decodes an IndexTask from lParam and raises
			// OnRealtimeIndexEnd.
			new PostHelper<global::AsyncClient.DataTypes.Full.IndexTask, global::AsyncClient.DataTypes.Simplest.mIndexTask>(46, task).Post();
		}

		public virtual void GetParams(ParamList paramList)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// Number 48 matches the case that raises OnGetParams with a ParamList decoded from
			// lParam.
			new PostHelper<global::AsyncClient.DataTypes.Full.ParamList, global::AsyncClient.DataTypes.Simplest.mParamList>(48, paramList).Post();
		}

		public virtual void StartSearch()
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// The reply under CmdStartSearch hands OnStartSearch a Searcher built around the
			// native search functions.
			PostNoParam((uint)QueryCmdConsts.CmdStartSearch);
		}

		public virtual void EndSearch()
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			PostNoParam((uint)QueryCmdConsts.CmdEndSearch);
		}

		public virtual void StartSqlSearch(SqlSearchRequest search)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// Number 81 has no case in TranslateQuery, so replies under it reach OnCommand with
			// raw pointers.
			new PostHelper<global::AsyncClient.DataTypes.Full.SqlSearchRequest, global::AsyncClient.DataTypes.Simplest.mSqlSearchRequest>(81, search).Post();
		}

		public virtual void GetInjectionData(InjectionData obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// Number 82 matches the case that raises OnGetInjectionData.
			new PostHelper<global::AsyncClient.DataTypes.Full.InjectionData, global::AsyncClient.DataTypes.Simplest.mInjectionData>(82, obj).Post();
		}

		public virtual void GetCreationScript(ObjId obj)
		{
			if (!IsConnected)
				throw new DspchException("Client not connected");
			// Number 83 matches the case that raises OnGetCreationScript with the id and a string
			// from hParam.
			new PostHelper<global::AsyncClient.DataTypes.Full.ObjId, global::AsyncClient.DataTypes.Simplest.mObjID>(83, obj).Post();
		}
		#endregion

		#region Поля и свойства
		bool _isConnected;
		bool _isInited;

		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}
		}

		private bool IsInited
		{
			get
			{
				return _isInited;
			}
		}

        /// <summary>
        /// Can be set or replaced at any time. Each ReadStream or GetStreamLength call uses the
        /// value current at that moment.
        /// </summary>
        public Stream InputStream
        {
            get
            {
                return _stream;
            }
            set
            {
                _stream = value;
            }
        }
        #endregion

		#region Служебные методы
		/// <summary>
		/// Always returns an object. When ptr is zero, it is simply the default-constructed TFull.
		/// </summary>
		public static TFull DecodePtr<TFull, TSimple>(IntPtr ptr) where TFull : IDataMarshal<TSimple>, new()
		{
			TFull ret = new TFull();
			DecodePtr<TFull, TSimple>(ptr, ref ret);
			return ret;
		}
		
		/// <summary>
		/// On a zero pointer, returns false and leaves value unchanged. Otherwise it copies the
		/// unmanaged TSimple with PtrToStructure and lets TFull fill itself from that copy.
		/// </summary>
		public static bool DecodePtr<TFull, TSimple>(IntPtr ptr, ref TFull value) where TFull : IDataMarshal<TSimple>, new()
		{
			if (ptr != IntPtr.Zero)
			{
				TSimple simple = (TSimple)Marshal.PtrToStructure(ptr, typeof(TSimple));
				value.UnmarshalObject(simple);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Allocates exactly Marshal.SizeOf(value) bytes on the unmanaged heap and copies the
		/// structure into them. The caller owns the block and must release it with
		/// Marshal.FreeHGlobal.
		/// </summary>
		public static IntPtr GetPtr(object value)
		{
			IntPtr ret = Marshal.AllocHGlobal(Marshal.SizeOf(value));
			Marshal.StructureToPtr(value, ret, false);
			return ret;
		}
        protected void PostNoParam(UInt32 cmd)
        {
            PostQueryDelegate d = PostQuery;
            // Fire and forget: there is no completion callback and nothing to free, because the
            // parameter is IntPtr.Zero.
            d.BeginInvoke(cmd, IntPtr.Zero, null, null);
        }

        /// <summary>
        /// Static, so the nested helper classes can bind it to their own PostQueryDelegate.
        /// </summary>
        protected static void PostQuery(UInt32 cmd, IntPtr dataPtr)
        {
            _post(cmd, dataPtr);
        }

        /// <summary>
        /// Entry point the library calls for every reply. Any exception, whether from
        /// TranslateQuery, an event handler or a QueryState too large for a byte, becomes
        /// QueryState.Free, so nothing propagates into native code.
        /// </summary>
        protected byte GetQuery(UInt32 cmd, IntPtr lParam, IntPtr hParam)
        {
            try
            {
                return Convert.ToByte(TranslateQuery(cmd, lParam, hParam));
            }
            catch (Exception)
            {
                return Convert.ToByte(QueryState.Free);
            }
        }

        /// <summary>
        /// Serves the library's reads from InputStream. It returns 0 when there is no stream, when
        /// the range passes the end, or on any exception, such as a stream that cannot seek.
        /// </summary>
        protected UInt32 ReadStream(IntPtr buffer, UInt32 bytesToRead, UInt64 offset)
        {
            try
            {
                if (_stream == null)
                {
                    return 0;
                }

                // Check if the area of reading is outside stream sizes
                if (offset + bytesToRead > (UInt64)_stream.Length)
                {
                    return 0;
                }

                byte[] bytesOfBuffer = new byte[bytesToRead];
                _stream.Seek((Int64)offset, SeekOrigin.Begin);
                Int32 rezRead = _stream.Read(bytesOfBuffer, 0, (Int32)bytesToRead);

                if (rezRead > 0)
                {
                    // Marshal.SizeOf of a byte is 1, so each step writes one byte at buffer + i,
                    // and the loop walks the whole bytesToRead array.
                    Int32 sizeOfBytes = Marshal.SizeOf(bytesOfBuffer[0]);
                    for (Int32 i = 0; i < bytesOfBuffer.Length; i++)
                    {
                        IntPtr p1 = new IntPtr((Int64)buffer + (sizeOfBytes * i));
                        Marshal.StructureToPtr(bytesOfBuffer[i], p1, false);
                    }
                }

                // The count reported by Stream.Read, which may be smaller than bytesToRead.
                return (UInt32)rezRead;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reports 0 when there is no stream or on any exception, such as a stream without a known
        /// length.
        /// </summary>
        protected UInt64 GetStreamLength()
        {
            try
            {
                if (_stream != null)
                {
                    return (UInt64)_stream.Length;
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

		/// <summary>
		/// Chooses the handler by command number. Each event is checked for null first, and with no
		/// subscriber the result stays QueryState.Free.
		/// </summary>
		protected QueryState TranslateQuery(UInt32 cmd, IntPtr lParam, IntPtr hParam)
		{

			// Replies that arrive before Connect succeeds, or after Disconnect, are answered with
			// Free and their pointers are not decoded.
			if (!IsConnected)
				return QueryState.Free;

			QueryState ret = QueryState.Free;

			switch (cmd)
			{
				case (uint)QueryCmdConsts.CmdInit:
					if (OnInitFinish != null)
						ret = OnInitFinish();
					break;
				case (uint)QueryCmdConsts.CmdReinit:
					if (OnReInitFinish != null)
						ret = OnReInitFinish();
					break;
				case (uint)QueryCmdConsts.CmdCancel:
					if (OnCancelFinish != null)
					{
                        // lParam holds a Cancel structure of the kind Cancel posts, and its two
                        // flags are unpacked into separate arguments.
                        Cancel cancel = DecodePtr<Cancel, mCancel>(lParam);
						ret = OnCancelFinish(cancel.StopParse, cancel.StopRecover);
					}
					break;
				case (uint)QueryCmdConsts.CmdGetRootLayer:
					if (OnGetRootLayer != null)
						ret = OnGetRootLayer();
					break;
				case (uint)QueryCmdConsts.CmdGetSubLayer:
					if (OnGetSubLayer != null)
						ret = OnGetSubLayer(DecodePtr<ObjId, mObjID>(lParam));
					break;
				case (uint)QueryCmdConsts.CmdGetSubCnt:
					if (OnGetSubCnt != null)
						ret = OnGetSubCnt(DecodePtr<ObjId, mObjID>(lParam), MarshalHelper.GetInt(hParam));
					break;
				case (uint)QueryCmdConsts.CmdRecover:
					if (OnRecoverFinish != null)
						ret = OnRecoverFinish();
					break;
				case (uint)QueryCmdConsts.CmdGetItems:
					if (OnGetItems != null)
						ret = OnGetItems(DecodePtr<ObjId, mObjID>(lParam));
					break;
				case (uint)QueryCmdConsts.CmdGetItemsCnt:
					if (OnGetItemsCnt != null)
						ret = OnGetItemsCnt(DecodePtr<ObjId, mObjID>(lParam), MarshalHelper.GetInt(hParam));
					break;
				case (uint)QueryCmdConsts.CmdGetDataNode:
					if (OnGetDataNode != null)
						ret = OnGetDataNode(DecodePtr<ObjId, mObjID>(lParam), DecodePtr<DataInfo, mDataInfo>(hParam));
					break;
				case (uint)QueryCmdConsts.CmdGetDataItem:
					if (OnGetDataItem != null)
						ret = OnGetDataItem(DecodePtr<ObjId, mObjID>(lParam), DecodePtr<DataInfo, mDataInfo>(hParam));
					break;
				case 84:
					if (OnGetHighlightedWords != null)
						ret = OnGetHighlightedWords(DecodePtr<FindQuery, mFindQuery>(lParam), DecodePtr<HighlightedWords, mHighlightedWords>(hParam));
					break;
				case 27:
					if (OnGetItemXMLData != null)
						ret = OnGetItemXMLData(DecodePtr<ObjId, mObjID>(lParam), DecodePtr<DataInfo, mDataInfo>(hParam));
					break;
				case (uint)QueryCmdConsts.CmdGetNode:
					if (OnGetNodes != null)
						ret = OnGetNodes(new List<NodeInfo>(new NodeInfo[] { DecodePtr<NodeInfo, mNodeInfo>(lParam) }));
					break;
				case 47:
					if (OnGetNodes != null)
						ret = OnGetNodes(DecodePtr<NodesInfo, mNodesInfo>(lParam).Nodes);
					break;
				case (uint)QueryCmdConsts.CmdGetItem:
				case (uint)QueryCmdConsts.CmdGetItemSearch:
                    // Both commands decode an ItemInfo from lParam; cmd then decides whether
                    // OnGetItem or OnGetSearchItem receives it.
                    if (cmd == (uint)QueryCmdConsts.CmdGetItem)
                    {
						if (OnGetItem != null)
							ret = OnGetItem(DecodePtr<ItemInfo, mItemInfo>(lParam));
                    }
					else
                    {
						if (OnGetSearchItem != null)
                        {
                            ret = OnGetSearchItem(DecodePtr<ItemInfo, mItemInfo>(lParam));
                        }
                    }
					break;
				case (uint)QueryCmdConsts.CmdGetTreeRoot:
					if (OnGetTreeRoot != null)
						ret = OnGetTreeRoot(DecodePtr<NodeInfo, mNodeInfo>(lParam), MarshalHelper.GetString(hParam));
					break;
				case (uint)QueryCmdConsts.InfProgress:
					if (OnProgressChange != null)
						ret = OnProgressChange(DecodePtr<Progress, mProgress>(lParam));
					break;
                case 80:
                    if (OnProgressExChange != null)
                        ret = OnProgressExChange(DecodePtr<ProgressEx, mProgressEx>(lParam));
                    break;
				case 73:
					if (OnGetSilentStatus != null)
						ret = OnGetSilentStatus(DecodePtr<Progress, mProgress>(lParam).Action);
					break;
				case (uint)QueryCmdConsts.InfCorruption:
					if (OnCorruptionChange != null)
						ret = OnCorruptionChange(DecodePtr<Corruption, mCorrupt>(lParam));
					break;
				case (uint)QueryCmdConsts.InfNotify:
					if (OnNotify != null)
						ret = OnNotify(DecodePtr<Notify, mNotify>(lParam));
					break;
				case (uint)QueryCmdConsts.InfSilentNdr:
					if (OnSilentNdr != null)
						ret = OnSilentNdr();
					break;
				case (uint)QueryCmdConsts.InfNodesRead:
					if (OnNodesRead != null)
						ret = OnNodesRead(DecodePtr<ObjId, mObjID>(lParam));
					break;
				case (uint)QueryCmdConsts.InfItemsRead:
					if (OnItemsRead != null)
						ret = OnItemsRead(DecodePtr<ObjId, mObjID>(lParam));
					break;
				case (uint)QueryCmdConsts.CmdStartSearch:
					if (OnStartSearch != null)
						ret = OnStartSearch(new Searcher(_doSearch, _freeSearchResult, _getNextSearchValueEx, _getIndexedMessagesCountForCurrentSearch));
					break;
				case (uint)QueryCmdConsts.CmdEndSearch:
					if (OnEndSearch != null)
						ret = OnEndSearch();
					break;
				case 44:
					if (OnEndIndexFile != null)
						ret = OnEndIndexFile();
					break;
				case 46:
					if (OnRealtimeIndexEnd != null)
						ret = OnRealtimeIndexEnd(DecodePtr<IndexTask, mIndexTask>(lParam));
					break;
				case (uint)QueryCmdConsts.CmdShowForm:
				case (uint)QueryCmdConsts.CmdShowDeferredForm:
					// Immediate and deferred form commands both raise OnShowForm with the UserForm
					// from lParam.
					if (OnShowForm != null)
						ret = OnShowForm(DecodePtr<UserForm, mUserForm>(lParam));
					break;
				case (uint)QueryCmdConsts.InfIndex:
					if (OnIndexChanged != null)
					{
                        IndexInfo info = DecodePtr<IndexInfo, mIndexInfo>(lParam);
						// The IndexInfo structure is unpacked into five arguments instead of being
						// passed as a whole.
						ret = OnIndexChanged(info.Left, info.Total, info.Indexed, info.Text, info.IsFull);
					}
					break;
				case (uint)QueryCmdConsts.InfItemsPageRead:
					if (OnItemsPageRead != null)
						ret = OnItemsPageRead(DecodePtr<ItemPage, mItemPage>(lParam));
					break;
				case (uint)QueryCmdConsts.CmdGetPath:
					if (OnGetHierarchy != null)
					{
                        ObjectPath path =DecodePtr<ObjectPath, mObjectPath>(lParam);
						// The decoded ObjectPath is split into its id, its path string and its
						// node list.
						ret = OnGetHierarchy(path.Id, path.Path, path.Nodes);
					}
					break;
				case 48:
					if (OnGetParams != null)
						ret = OnGetParams(DecodePtr<ParamList, mParamList>(lParam));
					break;
				case 82:
					if (OnGetInjectionData != null)
						ret = OnGetInjectionData(DecodePtr<InjectionData, mInjectionData>(lParam));
					break;
				case 83:
					if (OnGetCreationScript != null)
						ret = OnGetCreationScript(DecodePtr<ObjId, mObjID>(lParam), MarshalHelper.GetString(hParam));
					break;
				default:
					// Any number without its own case, including the ones posted by StartSqlSearch
					// and LanguageChanged, reaches OnCommand with undecoded pointers, so the
					// handler must interpret them itself.
					if (OnCommand != null)
						ret = OnCommand(cmd, lParam, hParam);

					break;
			}
			return ret;
		}
	
		/// <summary>
		/// Сброс всех событий
		/// </summary>
		private void ResetEvents()
		{
			OnInitFinish = null;
			OnReInitFinish = null;
			OnCancelFinish = null;
			OnGetTreeRoot = null;
			OnGetRootLayer = null;
			OnGetSubLayer = null;
			OnGetSubCnt = null;
			OnGetNode = null;
			OnNodesRead = null;
			OnGetItems = null;
			OnGetItem = null;
			OnGetSearchItem = null;
			OnGetItemsCnt = null;
			OnGetDataNode = null;
			OnGetDataNode = null;
			OnGetDataItem = null;
			OnGetHighlightedWords = null;
			OnItemsRead = null;
			OnItemsPageRead = null;
			OnGetHierarchy = null;
			OnStartSearch = null;
			OnEndSearch = null;
			OnIndexChanged = null;
			OnEndIndexFile = null;
			OnRecoverFinish = null;
			OnRecoverFinish = null;
			OnProgressChange = null;
            OnGetSilentStatus = null;
			OnCorruptionChange = null;
			OnNotify = null;
            OnCommand = null;
			OnShowForm = null;
			OnSilentNdr = null;
		}
		#endregion

		#region Внутренние классы

		/// <summary>
		/// Служебный класс для упрощения передачи в библиотеку
		/// </summary>
		/// <typeparam name="TFull">Клиентский формат данных</typeparam>
		/// <typeparam name="TSimple">Формат данных, передавоемый в библиотеку</typeparam>
		protected class PostHelper<TFull, TSimple> where TFull : class, IDataMarshal<TSimple>, new()
			where TSimple : new()
		{
			/// <summary>
			/// The marshaled copy is kept in a field so PostComplete can pass the same struct to
			/// ReleaseObject after _post returns.
			/// </summary>
			private TFull _inParam;
			private UInt32 _cmd;
			private TSimple _transferData;

			public PostHelper(UInt32 cmd, TFull data)
			{
				_inParam = data;
				_cmd = cmd;
			}

			public void Post()
			{
				// Each Post builds a fresh transfer struct and a fresh unmanaged copy of it.
				_transferData = new TSimple();
				_inParam.MarshalObject(ref _transferData);
				PostQueryDelegate d = PostQuery;
				IntPtr dataPtr = GetPtr(_transferData);
				// The pointer also travels as AsyncState, so PostComplete frees exactly the block
				// that was given to _post.
				d.BeginInvoke(_cmd, dataPtr, new AsyncCallback(PostComplete), dataPtr);
			}

			private void PostComplete(IAsyncResult ar)
			{
				// Runs after _post has returned on the pool thread. ReleaseObject lets TFull free
				// whatever its own marshaling allocated, and then the block itself is freed.
				_inParam.ReleaseObject(ref _transferData);
				Marshal.FreeHGlobal((IntPtr)ar.AsyncState);
			}
		}

		/// <summary>
		/// Служебный класс для упрощения передачи в библиотеку
		/// </summary>
		protected class PostLongHelper
		{
			private UInt64 _inParam;
			private UInt32 _cmd;
			private IntPtr _transferData;

			public PostLongHelper(UInt32 cmd, UInt64 data)
			{
				_inParam = data;
				_cmd = cmd;
				_transferData = IntPtr.Zero;
			}

			public void Post()
			{
				// SizeOf(UInt64) is 8. WriteInt64 stores the bits unchanged, so
				// 18446744073709551615 is written as the Int64 value -1.
				_transferData = Marshal.AllocHGlobal(Marshal.SizeOf(_inParam));
				Marshal.WriteInt64(_transferData, (Int64)_inParam);
				PostQueryDelegate d = PostQuery;
				d.BeginInvoke(_cmd, _transferData, new AsyncCallback(PostComplete), null);
			}

			private void PostComplete(IAsyncResult ar)
			{
				// Frees the block recorded in the field by Post, once _post has returned.
				Marshal.FreeHGlobal(_transferData);
			}
		}

		/// <summary>
		/// Служебный класс для упрощения передачи в библиотеку
		/// </summary>
		protected class PostStringHelper
		{
			private string _inParam;
			private UInt32 _cmd;
			private IntPtr _transferData;

			public PostStringHelper(UInt32 cmd, string data)
			{
				// Writes a trace line such as "Cmd=…;" under the category PostStringHelper.
				System.Diagnostics.Trace.WriteLine(String.Format("Cmd={0};", cmd), "PostStringHelper");
				_inParam = data;
				_cmd = cmd;
				_transferData = IntPtr.Zero;
			}

			public void Post()
			{
				// The string is copied into a newly allocated BSTR, which PostComplete later
				// releases with FreeBSTR.
				_transferData = Marshal.StringToBSTR(_inParam);
				PostQueryDelegate d = PostQuery;
				d.BeginInvoke(_cmd, _transferData, new AsyncCallback(PostComplete), null);
			}

			private void PostComplete(IAsyncResult ar)
			{
				Marshal.FreeBSTR(_transferData);
			}
		}
		#endregion
	}
}
