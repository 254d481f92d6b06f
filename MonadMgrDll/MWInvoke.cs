/*
 * Exchange administration runs here through PowerShell cmdlets, called from COM clients. Init
 * opens two runspaces on one configuration that loads the Exchange snap-in for the chosen version.
 * Most public methods build a cmdlet string with quoted, wrapped arguments, run it, and map any
 * error to an integer code. Restore switches build up in the shared Params string through
 * SetFolderFilters, SetMessageFilters(Ex) and SetBasicInfo; RestoreMailbox appends them and then
 * clears them, so those setters must run before it. Several operations hand their command to a
 * worker thread through shared fields and read the result after a join, so calls on one instance
 * must not overlap.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;  // for CultureInfo
using TraceLog = CTraceLog.TraceLog;

namespace MonadMgrDlls
{

	/// <summary>
	/// The fixed GUID and ClassInterfaceType.None mean COM clients reach this class only through
	/// IMWInvoke. That is why the parameters carry MarshalAs attributes for SafeArray, LPWStr, Bool
	/// and U8 marshalling.
	/// </summary>
	[Guid("1A36AA61-E460-488f-9B78-66C4DF384701"), 
	ClassInterface(ClassInterfaceType.None)]
	public class MWInvoke : IMWInvoke
	{
		/// <summary>
		/// Holds the version given to a successful Init, and stays 0 until then. GetAllDatabaseInfo
		/// reads it to choose between the storage-group query path and the later one.
		/// </summary>
		private int m_iExchVersion = 0;

		/// <summary>
		/// Index of the next page that GetMailboxTable hands out from FullMBItems. It is reset to 0
		/// whenever a database name is given, and advanced by one after each page is returned.
		/// </summary>
		private int iCurrentMBPage = 0;

		/// <summary>
		/// Created by Init. Every other method calls trc without a null check, so Init must run
		/// before anything else.
		/// </summary>
		private CTraceLog.TraceLog trc = null;

		/// <summary>
		/// Restore-mailbox switches, each starting with a space, appended by the Set* methods in
		/// call order and consumed then cleared by RestoreMailbox. Calling the same setter twice
		/// before a restore adds the switch twice.
		/// </summary>
		private string Params = "";

		/// <summary>
		/// Full result of the last get-mailboxstatistics query. It is kept so that later
		/// GetMailboxTable calls made without a database name can page through it without querying
		/// again.
		/// </summary>
		private CMMailboxItem[] FullMBItems = null;

		/// <summary>
		/// Invoker on the default-host runspace. Every command except restore-mailbox runs through
		/// it, including the session variables that CreateMailbox and CreateMailUser rely on.
		/// </summary>
		private RunspaceInvoke m_ri = null;

		private RunspaceConfiguration m_rc = null;

		private Runspace m_rspc = null;

		/// <summary>
		/// Second runspace, built on MyHost over the same configuration. Only RestoreMailboxRoutine
		/// uses it, through m_riRBL.
		/// </summary>
		private Runspace m_rspcRBL = null;

		private RunspaceInvoke m_riRBL = null;

		/// <summary>
		/// Number of mailboxes per GetMailboxTable page, for example 1000 per call when 2500
		/// mailboxes exist.
		/// </summary>
		private int MblPageSize = 1000;

		/// <summary>
		/// Set only after both runspaces are open. A repeat Init therefore returns at once, and a
		/// failed Init can be tried again.
		/// </summary>
		private bool m_bInit = false;

		/// <summary>
		/// Worker thread running the current restore. It is non-null only while RestoreMailbox
		/// waits on it, which is the window in which CancelRestoreMailbox can abort it.
		/// </summary>
		private Thread m_RestoreMailboxThread = null;

		/// <summary>
		/// Command for RestoreMailboxRoutine, written by RestoreMailbox before the worker starts.
		/// </summary>
		private string m_restoreMailboxCmd = null;

		/// <summary>
		/// Result shared between the worker routines and the caller that joins them. Because it is
		/// a single field, two calls that use it must not run at the same time on one instance.
		/// </summary>
		private int m_ErrorCode = 0;

		/// <summary>
		/// Set by SetBasicInfo when a target folder is given. It makes RestoreMailbox add
		/// -RSGMailbox, and is cleared together with Params.
		/// </summary>
		private bool m_bRestoreToFolder = false;

		/// <summary>
		/// Host object for the restore runspace. It receives the trace log, so host interaction
		/// during restore-mailbox goes to MyHost instead of a default host.
		/// </summary>
		private MyHost m_host = null;

		/// <summary>
		/// Command text handed to AsyncInvokeRoutine, set by the calling method just before it
		/// starts the thread.
		/// </summary>
		private string m_commonCmd = null;

		/// <summary>
		/// Staging array for mailbox databases, sized to the query's result count and then copied
		/// into the caller's DatabaseInfoArray.
		/// </summary>
		private DatabaseInfo[] databaseinfoItem = null;

		/// <summary>
		/// Staging array for public folder databases, filled and copied the same way, after the
		/// mailbox entries.
		/// </summary>
		private DatabaseInfo[] publicfolderdatabseinfoItem = null;

		public MWInvoke()
		{
		}

		/// <summary>
		/// Returns 0 on success or when there is nothing to set up, and CM_MONAD_INIT_FAIL when
		/// PowerShell throws a RuntimeException while loading the snap-in or opening a runspace.
		/// </summary>
		public int Init(int iExchVersion, int iLogLevel)
		{
			int ret = 0;

			// After one successful Init, later calls return 0 at once and ignore their version and
			// log level; the existing runspaces stay in use.
			if(m_bInit)
				return ret;

			// The log is created once and kept even if the rest of Init fails, so a retry reuses
			// it.
			if(trc == null)
			{
				trc = new CTraceLog.TraceLog();
			
			}
			trc.SetLogLevel(iLogLevel);

			trc.Trace(TraceLog.LEVEL_DEBUG, "Current log level: {0,-10:D}", iLogLevel);
			trc.Trace(TraceLog.LEVEL_DEBUG, "Exchange version: {0,-10:D}", iExchVersion);

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::Init - begin.");
			
			
			// A version below 2007 returns 0 without building any runspace, and m_bInit stays
			// false.
			if(iExchVersion < (int)eApplicationVersion.EAV_EXCHANGE_2K7)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "Unhandled exchange version for MonadMgrDll, ver={0,-10:D}.", iExchVersion);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::Init - end.");
				return 0;
			}

			try
			{
				
				// Both runspaces share this configuration, so the snap-in added below is loaded in
				// each of them.
				m_rc = RunspaceConfiguration.Create();

				// AddPSSnapIn reports non-fatal problems through warning, which is not examined
				// afterwards. Only a RuntimeException from these calls makes Init fail.
				PSSnapInException warning = null;
				trc.Trace(TraceLog.LEVEL_DEBUG, "Exchange version {0,-10:D}.", iExchVersion);
				if(iExchVersion == (int)eApplicationVersion.EAV_EXCHANGE_2K7)
				{
					m_rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin",out warning);
					trc.Trace(TraceLog.LEVEL_DEBUG, "Add snap-in for exchange 2007, .");
				}
				else if( iExchVersion == (int)eApplicationVersion.EAV_EXCHANGE_E14)
				{
					m_rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);	
					trc.Trace(TraceLog.LEVEL_DEBUG, "Add snap-in for exchange 2010, .");
				}
                else if (iExchVersion >= (int)eApplicationVersion.EAV_EXCHANGE_E15)
                {
                    m_rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                    trc.Trace(TraceLog.LEVEL_DEBUG, "Add snap-in for exchange 2013, .");
                }

                // The runspace must be opened before RunspaceInvoke can run commands on it.
                m_rspc = RunspaceFactory.CreateRunspace(m_rc);

				m_rspc.Open();
				trc.Trace(TraceLog.LEVEL_DEBUG, "[MonadMgrDlls] RunspaceFactory Open");

				m_ri = new RunspaceInvoke(m_rspc);

                m_host = new MyHost(ref trc);
                // Creating the runspace with m_host sends host calls from commands on it to
                // MyHost, while m_rspc keeps the default host.
                m_rspcRBL = RunspaceFactory.CreateRunspace(m_host, m_rc);
                m_rspcRBL.Open();
                m_riRBL = new RunspaceInvoke(m_rspcRBL);
                
				trc.Trace(TraceLog.LEVEL_DEBUG, "MonadMgrDll initialize successfully!");

				m_iExchVersion = iExchVersion;
				m_bInit = true;
			}
			catch(RuntimeException err)
			{
				ret = (int)CM_Error_Codes.CM_MONAD_INIT_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, err.Message);
			}
			
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::Init - end.");

			return ret;
		}

		/// <summary>
		/// Each member is checked for null before release, so this can also follow a failed Init or
		/// one that was never run. The invokers are released before their runspaces, and the log is
		/// disposed last so the final trace can still be written.
		/// </summary>
		public void DisPose()
		{
			if( m_ri!=null)
			{
				m_ri.Dispose();
			}
			if (m_riRBL != null)
			{
				m_riRBL.Dispose();
			}
			
			if(m_rspcRBL !=null)
			{
				m_rspcRBL.Dispose();
				m_rspcRBL.Close();
			}
			if( m_rspc!=null)
			{
				m_rspc.Dispose();
				m_rspc.Close();
			}
			if( m_rc != null)
			{
				PSSnapInException warning;
				m_rc.RemovePSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
			}

			if( trc != null) 
			{
				trc.Trace(TraceLog.LEVEL_DEBUG, "[MonadMgrDlls] Object destoryed");
				trc.Dispose();
			}

		}

		/// <summary>
		/// With bIncludeFolder true and two names x and y (already wrapped), Params gains "
		/// -IncludeFolders  'x', 'y'". A null or empty array adds nothing, and the method always
		/// returns 0.
		/// </summary>
		public int SetFolderFilters([MarshalAs(UnmanagedType.Bool)] bool bIncludeFolder, [MarshalAs(UnmanagedType.SafeArray)] string[] FolderFiltersArray)
		{
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetFolderFilters - begin"); 
			if( FolderFiltersArray != null && FolderFiltersArray.Length != 0)
			{
				if(bIncludeFolder)
				{
					Params += " -IncludeFolders ";				
				}
				else
				{
					Params += " -ExcludeFolders ";		
				}
				// Only the last name goes without a trailing comma, so PowerShell binds all the
				// names as one array argument to the switch.
				for(int i=0; i<FolderFiltersArray.Length; i++)
				{
					if( i==(FolderFiltersArray.Length -1))
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(FolderFiltersArray[i])+"'";
					}
					else
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(FolderFiltersArray[i])+"',";
					}
					
				}
			}
			trc.Trace(TraceLog.LEVEL_DEBUG, Params);
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetFolderFilters - end"); 

			return 0;
		}

		/// <summary>
		/// The two times are FILETIME values (100-ns ticks since 1601 UTC). FromFileTime turns them
		/// into local time, and invariant ToString writes them as "MM/dd/yyyy HH:mm:ss". Both dates
		/// are always added, whatever the keyword arrays hold.
		/// </summary>
		public int SetMessageFilters([MarshalAs(UnmanagedType.SafeArray)] string[] SubjectKeywordsArray, [MarshalAs(UnmanagedType.SafeArray)] string[] ContentsKeywordsArray,[MarshalAs(UnmanagedType.SafeArray)] string[] AttachmentsKeywordsArray, [MarshalAs(UnmanagedType.U8)] long llStartTime, [MarshalAs(UnmanagedType.U8)] long llEndTime)
		{
			
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetMessageFilters - begin"); 

			// A negative value, or one beyond the DateTime range, makes FromFileTime throw
			// ArgumentOutOfRangeException straight to the COM caller, and no switch is added.
			DateTime StartTime =  DateTime.FromFileTime(llStartTime);
			DateTime EndTime = DateTime.FromFileTime(llEndTime);
			Params = Params + " -StartDate '"+StartTime.ToString(CultureInfo.InvariantCulture)+"' ";
			Params = Params + " -EndDate '"+EndTime.ToString(CultureInfo.InvariantCulture)+"' ";


			// Each keyword list uses the same comma-joined quoted form as the folder filters. A
			// null or empty array leaves its switch out entirely.
			if( SubjectKeywordsArray!=null && SubjectKeywordsArray.Length!=0)
			{
				Params += " -SubjectKeywords ";
				for(int i=0; i<SubjectKeywordsArray.Length; i++)
				{
					if( i==(SubjectKeywordsArray.Length -1))
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(SubjectKeywordsArray[i])+"'";
					}
					else
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(SubjectKeywordsArray[i])+"',";
					}
				}
			}
			if( ContentsKeywordsArray!=null && ContentsKeywordsArray.Length!=0)
			{
				Params += " -ContentKeywords ";
				for(int i=0; i<ContentsKeywordsArray.Length; i++)
				{
					if( i==(ContentsKeywordsArray.Length -1))
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(ContentsKeywordsArray[i])+"'";
					}
					else
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(ContentsKeywordsArray[i])+"',";
					}
				}
			}
			if( AttachmentsKeywordsArray!=null && AttachmentsKeywordsArray.Length!=0)
			{
				Params += " -AttachmentFilenames ";
				for(int i=0; i<AttachmentsKeywordsArray.Length; i++)
				{
					if( i==(AttachmentsKeywordsArray.Length -1))
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(AttachmentsKeywordsArray[i])+"'";
					}
					else
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(AttachmentsKeywordsArray[i])+"',";
					}
				}
			}
			trc.Trace(TraceLog.LEVEL_DEBUG, Params);
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetMessageFilters - end"); 

			return 0;
		}

		/// <summary>
		/// Calls SetMessageFilters first, so dates and keywords come before -Locale and
		/// -AllContentKeywords in Params. It returns 0 even when the locale is rejected.
		/// </summary>
		public int SetMessageFiltersEx([MarshalAs(UnmanagedType.SafeArray)] string[] SubjectKeywordsArray, [MarshalAs(UnmanagedType.SafeArray)] string[] ContentsKeywordsArray, [MarshalAs(UnmanagedType.SafeArray)] string[] AttachmentsKeywordsArray, [MarshalAs(UnmanagedType.SafeArray)] string[] AllContentsArray, int LocaleId, [MarshalAs(UnmanagedType.U8)] long llStartTime, [MarshalAs(UnmanagedType.U8)] long llEndTime)
		{
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetMessageFiltersEx - begin"); 

			SetMessageFilters(SubjectKeywordsArray, ContentsKeywordsArray, AttachmentsKeywordsArray, llStartTime, llEndTime);
			try
			{
				// The culture object is built only to check the id. An unknown id throws an
				// ArgumentException, and then only the -Locale switch is left out. For example,
				// 1033 adds " -Locale 1033 ".
				CultureInfo info = new CultureInfo(LocaleId);

				Params = Params + " -Locale "+LocaleId.ToString()+" ";
			}
			catch(ArgumentException ex)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "the {0,-10:D} is not a valid Locale Id | {1}", LocaleId, ex.Message);
			}
			if( AllContentsArray!=null && AllContentsArray.Length!=0)
			{
				Params += " -AllContentKeywords ";
				for(int i=0; i<AllContentsArray.Length; i++)
				{
					if( i==(AllContentsArray.Length -1))
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(AllContentsArray[i])+"'";
					}
					else
					{
						Params = Params + " '"+HelpClass.wrapStringParamer(AllContentsArray[i])+"',";
					}
				}
			}
			trc.Trace(TraceLog.LEVEL_DEBUG, Params);
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetMessageFiltersEx - end"); 

			return 0;
		}

		/// <summary>
		/// Null or empty strings and counts of zero or less add nothing, so the cmdlet keeps its
		/// own defaults. For example, nBadItemLimits 50 adds " -BadItemLimit 50" and 0 adds
		/// nothing.
		/// </summary>
		public int SetBasicInfo(	[MarshalAs(UnmanagedType.LPWStr)] string GlobalCatalogServer, [MarshalAs(UnmanagedType.LPWStr)] string TargetFolder, [MarshalAs(UnmanagedType.LPWStr)] string ReportFile, 	int nBadItemLimits, int nMaxThread, [MarshalAs(UnmanagedType.Bool)] bool bValidateOnly)
		{
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetBasicInfo - begin"); 

			if( GlobalCatalogServer != null && GlobalCatalogServer != "")
			{
				Params = Params+" -GlobalCatalog '"+HelpClass.wrapStringParamer(GlobalCatalogServer)+"' ";
			}
			if( TargetFolder!=null && TargetFolder != "")
			{
				Params = Params + " -TargetFolder '"+HelpClass.wrapStringParamer(TargetFolder)+"' ";
				// A target folder also switches RestoreMailbox to naming the recovery mailbox with
				// -RSGMailbox.
				m_bRestoreToFolder = true;
			}
			if( ReportFile !=null && ReportFile != "")
			{
				Params = Params + " -ReportFile '"+HelpClass.wrapStringParamer(ReportFile)+ "' ";
			}
			if( nBadItemLimits >0)
			{
				Params = Params + " -BadItemLimit "+nBadItemLimits.ToString();
			}
			if( nMaxThread>0)
			{
				Params = Params + " -MaxThreads "+nMaxThread.ToString();
			}
			if(bValidateOnly!=false)
			{
				// The colon syntax passes an explicit value to a switch parameter. When
				// bValidateOnly is false the switch is simply omitted.
				Params = Params + " -ValidateOnly:$true ";
			}
			trc.Trace(TraceLog.LEVEL_DEBUG, Params);
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::SetBasicInfo - end"); 

			return 0;
		}

		/// <summary>
		/// An empty list leaves ErrorCode at 0. Any entry sets possibleError and then throws a
		/// RuntimeException carrying the first entry's text, so the loop never reaches a second
		/// entry. Callers catch that exception and assign their own code, which replaces
		/// possibleError.
		/// </summary>
		private void CheckErrorList(IList errList, int possibleError, ref int ErrorCode)
		{
			ErrorCode = 0;
			if( errList.Count > 0)
			{	
				ErrorCode = possibleError;
			}
			foreach(PSObject err in errList)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, err.ToString());
				throw new RuntimeException(err.ToString());
			}
		}

		/// <summary>
		/// Runs synchronously on m_ri, unlike DismountDatabase. A null or empty name returns
		/// CM_DB_UNKNOWN without running anything. The result is also left in m_ErrorCode.
		/// </summary>
		public int MountDatabase([MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN, int iTimeout)
		{
			m_ErrorCode = 0;

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::MountDatabase - begin"); 

			if( strDatabaseDN == null || "" == strDatabaseDN)
			{
				m_ErrorCode = (int)CM_Error_Codes.CM_DB_UNKNOWN;
				trc.Trace(TraceLog.LEVEL_ERROR, "Database Name not provided");
				
			}
			else
			{
				string cmd = "mount-database '" + HelpClass.wrapStringParamer(strDatabaseDN) + "'";
				
				// Because the flag is fixed at true, every mount carries -Confirm:$false
				// -AcceptDataLoss -Force, so no confirmation prompt is raised.
				bool on_mount_exception = true;
				if(on_mount_exception)
					cmd += " -Confirm:$false -AcceptDataLoss -Force";

				
				ICollection<PSObject> results = null;
				try
				{
					IList errList;
					IEnumerable input =null;
					trc.Trace(TraceLog.LEVEL_DEBUG, "PowerShell command[{0:s}]", cmd);

					results=m_ri.Invoke(cmd, input, out errList);

					CheckErrorList(errList, (int)CM_Error_Codes.CM_UNKNOWNERROR, ref m_ErrorCode);
					if(m_ErrorCode != 0)
						trc.Trace(TraceLog.LEVEL_ERROR, "Execute PowerShell command[{0:s}] error<{1:D}>", m_commonCmd, m_ErrorCode);
				}
				catch (RuntimeException e)
				{
					string sMessage = e.Message;
					string sError = "0x80070046";
					m_ErrorCode = (int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_ERROR, sMessage);
					// A failure whose message contains the code in sError is counted as success:
					// m_ErrorCode goes back to 0 and the mount is logged as successful.
					if(sMessage.IndexOf(sError) != -1)
					{
						trc.Trace(TraceLog.LEVEL_DEBUG, "Catch exception of 0x80070046, reset m_ErrorCode to zero.");
						m_ErrorCode = 0;
					}
					
				}
				if(m_ErrorCode == 0)
				{
					trc.Trace(TraceLog.LEVEL_DEBUG, "Mount database[{0:s}] successfully.", strDatabaseDN);
				}
				else
				{
					trc.Trace(TraceLog.LEVEL_DEBUG, "Mount database[{0:s}] failed.", strDatabaseDN);
				}
			}
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::MountDatabase - end"); 

			return m_ErrorCode;
		}

		/// <summary>
		/// Runs the command on a worker thread through m_commonCmd and waits up to iTimeout
		/// seconds. The log line for a finished thread reports success, but the returned
		/// m_ErrorCode, set by the worker, shows whether the cmdlet failed.
		/// </summary>
		public int DismountDatabase([MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN, int iTimeout)
		{
			m_ErrorCode = 0;

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::DismountDatabase - begin"); 

			if( strDatabaseDN == null || "" == strDatabaseDN)
			{
				trc.Trace(TraceLog.LEVEL_DEBUG, "Database Name not provided");
				m_ErrorCode = (int)CM_Error_Codes.CM_DB_UNKNOWN;
				
			}
			else
			{
				string cmd = "dismount-database '" + HelpClass.wrapStringParamer(strDatabaseDN) + "' -confirm:$false";

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
				this.m_commonCmd = cmd;
				Thread th = new Thread(new ThreadStart(AsyncInvokeRoutine));
				th.Start();
				// The timeout is given in seconds: 60 gives Join(60000) milliseconds. A value of 0
				// returns at once unless the thread has already finished, and other negative
				// products make Join throw ArgumentOutOfRangeException.
				if(!th.Join(iTimeout * 1000))
				{
					m_ErrorCode = (int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_WARN, "execute command {0} timeout", m_commonCmd);
					// Abort returns without waiting for the worker to end. In AsyncInvokeRoutine
					// the abort is caught and raised again when the catch ends, so the worker does
					// not overwrite the CM_UNKNOWNERROR set here.
					th.Abort();
				}
				else
					trc.Trace(TraceLog.LEVEL_DEBUG, "Dismount database[{0:s}] successfully.", strDatabaseDN);
			}
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::DismountDatabase - end"); 

			return m_ErrorCode;
		}

		/// <summary>
		/// Switches -AllowFileRestore on for a mailbox or public folder database so that a restore
		/// may overwrite its files. It uses the same worker thread and timeout as DismountDatabase.
		/// </summary>
		public int EnableDBOverwrittenForRestore([MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN, bool bIsPublic, int iTimeout)
		{
			string cmd;
			 
			// The local code only carries the empty-name result into m_ErrorCode. Every path
			// returns m_ErrorCode, which on the worker path is written by AsyncInvokeRoutine.
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::EnableDBOverwrittenForRestore - begin"); 
	

			if( strDatabaseDN == null || "" == strDatabaseDN)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "Database Name not provided");
				ErrorCode=(int)CM_Error_Codes.CM_DB_UNKNOWN;
				m_ErrorCode = ErrorCode;
			}
			else 
			{
				if(!bIsPublic)
				{
					cmd = "set-mailboxdatabase -identity '" + HelpClass.wrapStringParamer(strDatabaseDN) + "' -AllowFileRestore:$true -confirm:$false";
					trc.Trace(TraceLog.LEVEL_DEBUG, "Set overwritten flag=true for private DB.");
				}
				else
				{
					// The leading space before the cmdlet name does not change how PowerShell
					// parses the command.
					cmd = " Set-PublicFolderDatabase -identity '" + HelpClass.wrapStringParamer(strDatabaseDN) + "' -AllowFileRestore:$true -confirm:$false";
					trc.Trace(TraceLog.LEVEL_DEBUG, "Set overwritten flag=true for public DB.");
				}
				

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
				this.m_commonCmd = cmd;
				Thread th = new Thread(new ThreadStart(AsyncInvokeRoutine));
				th.Start();
				if(!th.Join(iTimeout * 1000))
				{
					m_ErrorCode = (int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_WARN, "execute command {0} timeout", m_commonCmd);
					th.Abort();
				}
				else
					trc.Trace(TraceLog.LEVEL_DEBUG, "Enable overwritten for database[{0:s}] successfully.", strDatabaseDN);

			}
			
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::EnableDBOverwrittenForRestore - end"); 

			return m_ErrorCode;
			
		}

		/// <summary>
		/// Reverses EnableDBOverwrittenForRestore by setting -AllowFileRestore:$false, with the
		/// same validation, worker thread, timeout and return rules.
		/// </summary>
		public int DisableDBOverwrittenForRestore([MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN, bool bIsPublic, int iTimeout)
		{
			string cmd;
			 
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::DisableDBOverwrittenForRestore - begin"); 
	

			if( strDatabaseDN == null || "" == strDatabaseDN)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "Database Name not provided");
				ErrorCode=(int)CM_Error_Codes.CM_DB_UNKNOWN;
				m_ErrorCode = ErrorCode;
			}
			else 
			{
				if(!bIsPublic)
				{
					cmd = "set-mailboxdatabase -identity '" + HelpClass.wrapStringParamer(strDatabaseDN) + "' -AllowFileRestore:$false -confirm:$false";
					trc.Trace(TraceLog.LEVEL_DEBUG, "Set overwritten flag=true for private DB.");
				}
				else
				{
					cmd = "Set-PublicFolderDatabase -identity '" + HelpClass.wrapStringParamer(strDatabaseDN) + "' -AllowFileRestore:$false -confirm:$false";
					trc.Trace(TraceLog.LEVEL_DEBUG, "Set overwritten flag=true for public DB.");
				}
				

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
				this.m_commonCmd = cmd;
				Thread th = new Thread(new ThreadStart(AsyncInvokeRoutine));
				th.Start();
				if(!th.Join(iTimeout * 1000))
				{
					m_ErrorCode = (int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_WARN, "execute command {0} timeout", m_commonCmd);
					th.Abort();
				}
				else
					trc.Trace(TraceLog.LEVEL_DEBUG, "Disable overwritten for database[{0:s}] successfully.", strDatabaseDN);

			}
			
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::DisableDBOverwrittenForRestore - end"); 

			return m_ErrorCode;
			
		}

		/// <summary>
		/// Paging works by call sequence. A call with a database name runs the query, stores every
		/// row, and returns page 0. Calls with a null or empty name reuse the stored rows and
		/// return the next page. CM_MOREMAILBOXES means at least one more page remains.
		/// </summary>
		public int GetMailboxTable([MarshalAs(UnmanagedType.LPWStr)] string strMDBDN, out CMMailboxList MBList, int iTimeout)
		{
			string cmd;
			int i=0;
			
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetMailboxTable - begin");
			// A new list is created on every call, and imbItemCount starts at 0, so a failed query
			// still returns a list that the caller can read.
			MBList = new CMMailboxList(1500);

			MBList.imbItemCount =0;
			if( strMDBDN != null && "" != strMDBDN)
			{
				
				cmd = "get-mailboxstatistics -Database '" + HelpClass.wrapStringParamer(strMDBDN) + "'";
				// Giving a name always restarts paging from the first page of the fresh result.
				this.iCurrentMBPage = 0;

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);


			
				ICollection<PSObject> results = null;

				try
				{
				IList errList;
				IEnumerable input =null;
				// The whole statistics set comes back in one invocation. Later pages are cut from
				// FullMBItems, not from new queries.
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_GETMAILBOXTABLE_FAIL, ref ErrorCode);

				}
				catch( RuntimeException e)
				{
				
					// A failed query returns before FullMBItems is replaced, so rows from an
					// earlier successful query stay available for empty-name calls.
					ErrorCode=(int)CM_Error_Codes.CM_GETMAILBOXTABLE_FAIL;
					trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
					trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetMailboxTable - end");
					return ErrorCode;
				
				}

				this.FullMBItems = new CMMailboxItem[results.Count];

				i=0;
				foreach( PSObject result in results)
				{
					// Rows without a DisplayName are skipped, and i advances only for the rows
					// that are kept.
					if( result.Members["DisplayName"].Value == null)
					{
						continue;
					}

					this.FullMBItems[i].sDisplayName = result.Members["DisplayName"].Value.ToString();
					this.FullMBItems[i].sGuid = result.Members["MailboxGuid"].Value.ToString();
					string size = result.Members["TotalItemSize"].Value.ToString();
					// Exchange 2010 and later write "2.861 MB (3,000,000 bytes)": the byte count is in the brackets
					if( size.Contains("("))
						size = size.Substring(size.IndexOf('(') + 1).Replace(",", "");
					// For the example above, Substring and Replace leave "3000000 bytes)", which
					// goes to HelpClass.StringToInt64 with base 10. Text without a bracket is
					// passed on unchanged.
					this.FullMBItems[i].ExtendedSize = HelpClass.StringToInt64(size, 10);
					i++;
				}
			}

			// Only reached with no stored result: no name was given and no earlier query has
			// succeeded.
			if( this.FullMBItems == null)
			{
				ErrorCode = (int)CM_Error_Codes.CM_GETMAILBOXTABLE_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, "FullMBItems is NULL");
			}
			else if( (object)MBList != null)
			{
              
				// The page size is the smaller of the rows left and MblPageSize. With 2500 rows,
				// pages 0, 1 and 2 get 2500-0 → 1000, 2500-1000 → 1000 and 2500-2000 → 500.
				MBList.imbItemCount = (this.FullMBItems.GetLength(0) - this.iCurrentMBPage*this.MblPageSize)>this.MblPageSize?this.MblPageSize:(this.FullMBItems.GetLength(0) - this.iCurrentMBPage*this.MblPageSize);
				
				trc.Trace(TraceLog.LEVEL_DEBUG, "MBList.imbItemCount = {0}", MBList.imbItemCount);

				// j walks the stored array from the page start, and k fills the returned page from
				// index 0.
				for( int j=this.iCurrentMBPage*this.MblPageSize, k=0; j < this.iCurrentMBPage*this.MblPageSize+MBList.imbItemCount; j++, k++)
				{
					MBList.cmmbItem[k].sDisplayName = this.FullMBItems[j].sDisplayName;
					MBList.cmmbItem[k].sGuid = this.FullMBItems[j].sGuid;
					MBList.cmmbItem[k].ExtendedSize = this.FullMBItems[j].ExtendedSize;
				}

				// With 2500 rows, page 1 ends at 1000+1000=2000, which is below 2500, so
				// CM_MOREMAILBOXES is returned. Page 2 ends at 2000+500=2500, which is not below
				// 2500, so the code stays 0.
				if( this.iCurrentMBPage*this.MblPageSize+MBList.imbItemCount < this.FullMBItems.GetLength(0))
				{
					ErrorCode = (int)CM_Error_Codes.CM_MOREMAILBOXES;
				}
				this.iCurrentMBPage++;
			}
				
			

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetMailboxTable - end");

			return ErrorCode;
		}

		/// <summary>
		/// Creates a recovery storage group (new-storagegroup -Recovery:$true) on strServer. Only
		/// null is rejected for the name and the server, while the log and system folder paths are
		/// added only when non-empty. Every PowerShell failure returns the literal code 13.
		/// </summary>
		public int CreateRSGGroup([MarshalAs(UnmanagedType.LPWStr)] string strRSGName, [MarshalAs(UnmanagedType.LPWStr)] string strServer, [MarshalAs(UnmanagedType.LPWStr)] string strLogFolder, [MarshalAs(UnmanagedType.LPWStr)] string strSystemFolder,int iTimeout)
		{
			string cmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateRSGGroup - begin");

			if( strRSGName == null)
			{
				ErrorCode = (int)CM_Error_Codes.CM_SG_UNKNOWN;
			}
			else if( strServer == null)
			{
				ErrorCode = (int)CM_Error_Codes.CM_SERVER_UNKNOWN;
			}
			else
			{
				cmd = "new-storagegroup -Recovery:$true -server '" + HelpClass.wrapStringParamer(strServer) + "' -Name '" + HelpClass.wrapStringParamer(strRSGName) + "'";

				if( strLogFolder != null && "" != strLogFolder)
					cmd = cmd + " -LogFolder '" +HelpClass.wrapStringParamer(strLogFolder)+"' ";

				if( strSystemFolder != null && "" != strSystemFolder)
					cmd = cmd + " -SystemFolderPath '" + HelpClass.wrapStringParamer(strSystemFolder) + "' ";

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
				ICollection<PSObject> results=null;
				try
				{
					IList errList;
					IEnumerable input =null;
					results=m_ri.Invoke(cmd, input, out errList);
					CheckErrorList(errList, 13, ref ErrorCode);

				}
				catch (RuntimeException e)
				{
					ErrorCode=13;
					trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				}
				
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateRSGGroup - end");
			return ErrorCode;
		}

		/// <summary>
		/// Removes a mailbox database, given by its identity as a positional argument, without a
		/// confirmation prompt. A null name returns 5, and any PowerShell failure returns 13.
		/// </summary>
		public int RemoveDatabase([MarshalAs(UnmanagedType.LPWStr)] string strDBDN, int iTimeout)
		{
			string cmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RemoveDatabase - begin");

			if( strDBDN == null)
			{
				ErrorCode = 5;
			}
			else
			{
				cmd = "remove-mailboxdatabase -confirm:$false '" + HelpClass.wrapStringParamer(strDBDN) + "' ";
				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
				ICollection<PSObject> results=null;
				try
				{
					IList errList;
					IEnumerable input =null;
					results=m_ri.Invoke(cmd, input, out errList);

					CheckErrorList(errList, 13, ref ErrorCode);
				}
				catch(RuntimeException e)
				{
					ErrorCode=13;
					trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				}
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RemoveDatabase - end");

			return ErrorCode;
		}

		/// <summary>
		/// Creates a database in the recovery storage group that stands in for strDBDNtoRecover. A
		/// null name, source database or group returns CM_DB_UNKNOWN, and -EDBFilePath is added
		/// only for a non-empty path.
		/// </summary>
		public int CreateRSGDB([MarshalAs(UnmanagedType.LPWStr)] string strRSGDBName, [MarshalAs(UnmanagedType.LPWStr)] string strDBDNtoRecover, [MarshalAs(UnmanagedType.LPWStr)] string strRSGGroupDN, [MarshalAs(UnmanagedType.LPWStr)] string strEDBPath, int iTimeout)
		{
			string cmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateRSGDB - begin");

			if( strDBDNtoRecover == null || strRSGDBName == null || strRSGGroupDN==null)
			{
				ErrorCode = (int)CM_Error_Codes.CM_DB_UNKNOWN;
			}
			else
			{
				cmd = "new-mailboxdatabase -Name '" + HelpClass.wrapStringParamer(strRSGDBName) + "' -MailboxDatabaseToRecover '"+HelpClass.wrapStringParamer(strDBDNtoRecover)+"'  -StorageGroup '" + HelpClass.wrapStringParamer(strRSGGroupDN) + "' ";
				if( strEDBPath!=null && "" != strEDBPath)
					cmd = cmd + " -EDBFilePath '" + HelpClass.wrapStringParamer(strEDBPath) + "'";

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
				ICollection<PSObject> results=null;
				try
				{
					IList errList;
					IEnumerable input =null;
					results=m_ri.Invoke(cmd, input, out errList);

					CheckErrorList(errList, 13, ref ErrorCode);
				}
				catch (RuntimeException e)
				{
					ErrorCode=13;
					trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				}
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateRSGDB - end");

			return ErrorCode;
		}

		/// <summary>
		/// Because CheckErrorList throws on any error, the 13 passed to it is replaced in the
		/// catch, so every PowerShell failure here returns CM_UNKNOWNERROR and is logged only at
		/// debug level.
		/// </summary>
		public int RemoveRSGGroup([MarshalAs(UnmanagedType.LPWStr)] string RSGDN)
		{
			string cmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RemoveRSGGroup - begin");

			if( RSGDN == null)
			{
				ErrorCode = 3;
			}
			else
			{
				cmd = "remove-storagegroup -confirm:$false -identity '" + HelpClass.wrapStringParamer(RSGDN) + "' ";

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);

				ICollection<PSObject> results=null;
				try
				{
					IList errList;
					IEnumerable input =null;
					results=m_ri.Invoke(cmd, input, out errList);

					CheckErrorList(errList, 13, ref ErrorCode);
				}
				catch (RuntimeException e)
				{
					ErrorCode=(int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_DEBUG, e.Message);
				}
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RemoveRSGGroup - end");

			return ErrorCode;
		}

		/// <summary>
		/// Meant to be called from another thread while RestoreMailbox waits on its join. The abort
		/// is caught in RestoreMailboxRoutine, so RestoreMailbox then returns
		/// CM_MONAD_RESTOREMAILBOX_FAIL. With no restore running it does nothing.
		/// </summary>
		public void CancelRestoreMailbox()
		{
			if( m_RestoreMailboxThread!=null)
			{
				m_RestoreMailboxThread.Abort();
			}
		}
		
		/// <summary>
		/// Thread body for DismountDatabase and the two AllowFileRestore methods. It reads
		/// m_commonCmd, and resets m_ErrorCode first so that a code left by an earlier call cannot
		/// show through.
		/// </summary>
		private void AsyncInvokeRoutine()
		{
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::AsyncInvokeRoutine - begin");

			m_ErrorCode = 0;

			ICollection<PSObject> results = null;
			try
			{
				IList errList;

				trc.Trace(TraceLog.LEVEL_DEBUG, "PowerShell command[{0:s}]", m_commonCmd);

				IEnumerable input =null;

				results=m_ri.Invoke(m_commonCmd, input, out errList);

				CheckErrorList(errList, (int)CM_Error_Codes.CM_UNKNOWNERROR, ref ErrorCode);
				if(ErrorCode != 0)
					trc.Trace(TraceLog.LEVEL_ERROR, "Execute PowerShell command[{0:s}] error<{1:D}>", m_commonCmd, ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_UNKNOWNERROR;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
			}
			catch (ThreadAbortException tae)
			{
				ErrorCode=(int)CM_Error_Codes.CM_UNKNOWNERROR;
				trc.Trace(TraceLog.LEVEL_WARN, "caught ThreadAbortException");
				trc.Trace(TraceLog.LEVEL_WARN, tae.Message);
			}
			
			m_ErrorCode = ErrorCode;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::AsyncInvokeRoutine - end");

		}

		/// <summary>
		/// Thread body for RestoreMailbox. Both PowerShell failures and a cancel end as
		/// CM_MONAD_RESTOREMAILBOX_FAIL in m_ErrorCode, which RestoreMailbox reads after the join.
		/// </summary>
		private void RestoreMailboxRoutine()
		{
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RestoreMailboxRoutine - begin");

			m_ErrorCode = 0;

			ICollection<PSObject> results=null;
			try
			{
				IList errList;
				IEnumerable input =null;
				// Runs on m_riRBL, so host interaction from restore-mailbox goes to MyHost rather
				// than to the runspace the other commands use.
				results= m_riRBL.Invoke(m_restoreMailboxCmd,input,out errList);
				CheckErrorList(errList, 13,ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_MONAD_RESTOREMAILBOX_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
			}
			catch (ThreadAbortException tae)
			{
				ErrorCode=(int)CM_Error_Codes.CM_MONAD_RESTOREMAILBOX_FAIL;
				// the restore was cancelled: the abort ends here, so that the code is kept
				Thread.ResetAbort();
				trc.Trace(TraceLog.LEVEL_WARN, " caught ThreadAbortException ");
				trc.Trace(TraceLog.LEVEL_WARN, tae.Message);
			}

			m_ErrorCode = ErrorCode;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RestoreMailboxRoutine - end");
		}

		/// <summary>
		/// Builds a command such as "restore-mailbox -confirm:$false -identity 'G' -RSGDatabase 'R'
		/// -RSGMailbox 'G'  -TargetFolder 'F' " from the GUID, the recovery database and the
		/// accumulated Params. It then waits for the worker with no time limit; only
		/// CancelRestoreMailbox ends the wait early.
		/// </summary>
		public int RestoreMailbox([MarshalAs(UnmanagedType.LPWStr)] string strMailboxGuid, [MarshalAs(UnmanagedType.LPWStr)] string strRSGDN, int iTimeout)
		{
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RestoreMailbox - begin");

			// An empty GUID returns before Params is cleared, so the accumulated switches are kept
			// for the next call that succeeds in starting a restore.
			if( strMailboxGuid == null || "" == strMailboxGuid)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "MailboxName is empty");
				return (int)CM_Error_Codes.CM_MB_UNKNOWN;
			}
			m_restoreMailboxCmd = "restore-mailbox -confirm:$false -identity '" + HelpClass.wrapStringParamer(strMailboxGuid) + "' -RSGDatabase '" + HelpClass.wrapStringParamer(strRSGDN) + "'";
				
			if( m_bRestoreToFolder)
				m_restoreMailboxCmd = m_restoreMailboxCmd + " -RSGMailbox '" + HelpClass.wrapStringParamer(strMailboxGuid) + "' ";
		
			m_restoreMailboxCmd += this.Params;
			// the filters and basic info are set for this restore: the next one sets its own
			this.Params = "";
			m_bRestoreToFolder = false;

			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",m_restoreMailboxCmd);
			m_RestoreMailboxThread = new Thread(new ThreadStart(RestoreMailboxRoutine));
			m_RestoreMailboxThread.Start();
			m_RestoreMailboxThread.Join();
			// Cleared after the join, so a later CancelRestoreMailbox has no thread to abort.
			m_RestoreMailboxThread = null;

	
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::RestoreMailbox - end");
			return m_ErrorCode;
		}

		/// <summary>
		/// Returns 0 when the last result's SummaryCopyStatus is exactly "Healthy" and 1 for any
		/// other status. With no results, the query's own code stands.
		/// </summary>
		public int GetStorageGroupCopyStatus([MarshalAs(UnmanagedType.LPWStr)] string StorageGroupDN, int iTimeout)
		{
			string cmd;
			int ErrorCode = 0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetStorageGroupCopyStatus - end");

			if( StorageGroupDN == null)
			{
				ErrorCode = (int)CM_Error_Codes.CM_COPYSTATUS_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, "Storage Group name or DN not provided");
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetStorageGroupCopyStatus - end");
				return ErrorCode;
			}
	
			cmd = "get-storagegroupcopystatus '" + HelpClass.wrapStringParamer(StorageGroupDN) + "'";

			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
			ICollection<PSObject> results=null;
			try
			{
				IList errList;
				IEnumerable input =null;
				results=m_ri.Invoke(cmd, input, out errList);

				CheckErrorList(errList, (int)CM_Error_Codes.CM_COPYSTATUS_FAIL, ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_COPYSTATUS_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
			}

			// results is assigned before CheckErrorList throws, so after non-terminating errors
			// this loop still runs, and its 0 or 1 replaces CM_COPYSTATUS_FAIL.
			if( results != null)
			{
				foreach(PSObject result in results)
				{
					trc.Trace(TraceLog.LEVEL_DEBUG, result.Members["SummaryCopyStatus"].Value.ToString());
					if( result.Members["SummaryCopyStatus"].Value.ToString() == "Healthy")
					{
						ErrorCode = 0;
					}
					else
					{
						ErrorCode = 1;
					}
				}
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetStorageGroupCopyStatus - end");

			return ErrorCode;
		}

		/// <summary>
		/// ExchInfo is created before validation, so the COM out parameter is always set. An empty
		/// name returns 3 and leaves sDomain unset.
		/// </summary>
		public int GetExchangeServerInfo([MarshalAs(UnmanagedType.LPWStr)] string ServerName, out CExchangeServerInfo ExchInfo)
		{
			string cmd;
			int ErrorCode=0;
			ExchInfo = new CExchangeServerInfo();

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetExchangeServerInfo - begin");

			if( ServerName == null || "" == ServerName)
			{
				ErrorCode = 3;
			}
			else
			{
				cmd = "get-ExchangeServer -identity '" + HelpClass.wrapStringParamer(ServerName) + "'";

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);

				
				ICollection<PSObject> results=null;
				try
				{
					IList errList;
					IEnumerable input =null;
					results=m_ri.Invoke(cmd, input, out errList);
		
					CheckErrorList(errList, (int)CM_Error_Codes.CM_UNKNOWNERROR, ref ErrorCode);
				}
				catch (RuntimeException e)
				{
					ErrorCode=(int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
					trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetExchangeServerInfo - end");
					return ErrorCode;
				}
				// With several results, the Domain of the last one is the one kept.
				foreach(PSObject result in results)
				{
				ExchInfo.sDomain = result.Members["Domain"].Value.ToString();
				}
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetExchangeServerInfo - end");

			return ErrorCode;
		}

		// 通过MailUserOrganizationalUnit, MailUserName, MailUserPassword创建主用户
		public int CreateMailbox([MarshalAs(UnmanagedType.LPWStr)] string Name, [MarshalAs(UnmanagedType.LPWStr)] string Database, [MarshalAs(UnmanagedType.LPWStr)] string OrganizationUnit, [MarshalAs(UnmanagedType.LPWStr)] string password,[MarshalAs(UnmanagedType.LPWStr)] string UserPrincpleName,[MarshalAs(UnmanagedType.LPWStr)] string Alias,[MarshalAs(UnmanagedType.LPWStr)] string DisplayName,[MarshalAs(UnmanagedType.LPWStr)] string LastName,[MarshalAs(UnmanagedType.LPWStr)] string FirstName,[MarshalAs(UnmanagedType.LPWStr)] string Initials,[MarshalAs(UnmanagedType.Bool)] bool ResetPasswordOnLogon, [MarshalAs(UnmanagedType.LPWStr)] string samAccountName)
		{
			string cmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateMailbox - begin");
			// These five fields are required, and any null or empty one returns 3 before anything
			// runs. Alias, display name, names, initials and the account name are added only when
			// non-empty.
			if( Name == null || "" == Name
				|| Database == null || "" == Database
				|| OrganizationUnit == null || "" == OrganizationUnit
				|| password == null || "" == password
				|| UserPrincpleName == null || "" == UserPrincpleName)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "Madatory fileds can't be empty");
				return 3;
			}

			SecureString secure = new SecureString();
			foreach(char ch in password.ToCharArray())
			{
				secure.AppendChar(ch);
			}
			
			// The password reaches New-Mailbox through session variables. Three separate
			// invocations on m_ri create $secureString, set $password, and append each character.
			// They persist only because every call shares one runspace, and they must run in this
			// order before cmd.
			string strSecureString = "$secureString = new-object System.Security.SecureString";
			string strPassword = "$password='" + HelpClass.wrapStringParamer(password) + "'";
			string strFor = "foreach($char in $password.ToCharArray()) {   $secureString.AppendChar($char) }";

			// -password refers to the $secureString variable that the three setup invocations
			// build in the session.
			cmd="New-Mailbox -Name '"+HelpClass.wrapStringParamer(Name)+"' -UserPrincipalName '"+HelpClass.wrapStringParamer(UserPrincpleName)+"' -OrganizationalUnit '"+HelpClass.wrapStringParamer(OrganizationUnit)+"' -Database '"+HelpClass.wrapStringParamer(Database)+"' -password $secureString";
			if( Alias != null && "" != Alias)
			{
				cmd = cmd + " -alias '" + HelpClass.wrapStringParamer(Alias) + "' ";
			}
			if( DisplayName != null && "" != DisplayName)
			{
				cmd = cmd + " -DisplayName '" + HelpClass.wrapStringParamer(DisplayName) + "' ";
			}
			if( LastName != null && "" != LastName)
			{
				cmd = cmd + " -LastName '" + HelpClass.wrapStringParamer(LastName) + "' ";
			}
			if( FirstName != null && "" != FirstName)
			{
				cmd = cmd + " -FirstName '" + HelpClass.wrapStringParamer(FirstName) + "' ";
			}
			if( Initials != null && "" != Initials)
			{
				cmd = cmd + " -Initials '" + HelpClass.wrapStringParamer(Initials) + "' ";
			}
			// The reset flag is always passed, as $true or $false, so the cmdlet default never
			// applies.
			if( ResetPasswordOnLogon != false)
			{
				cmd =cmd+" -ResetPasswordOnNextLogon $true";
			}
			else
			{
				cmd = cmd+" -ResetPasswordOnNextLogon $false";
			}
			if( samAccountName != null && "" != samAccountName)
			{
				cmd = cmd + " -samAccountName '" + HelpClass.wrapStringParamer(samAccountName) + "' ";
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
			

			ICollection<PSObject> results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				m_ri.Invoke(strSecureString, input, out errList);
				m_ri.Invoke(strPassword, input, out errList);
				m_ri.Invoke(strFor, input, out errList);
				// errList is replaced by each Invoke, so only errors from New-Mailbox reach
				// CheckErrorList. A terminating error in a setup step still throws into the catch.
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_MONAD_CREATEMAILBOX_FAIL, ref ErrorCode);
			}
			catch(RuntimeException e)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				ErrorCode = (int)CM_Error_Codes.CM_MONAD_CREATEMAILBOX_FAIL;
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateMailbox - end");

			return ErrorCode;
		}

		// 通过MailUserName, MailUserPassword创建用户
		public int CreateMailUser([MarshalAs(UnmanagedType.LPWStr)] string UserName, [MarshalAs(UnmanagedType.LPWStr)] string FirstName, [MarshalAs(UnmanagedType.LPWStr)] string Password, [MarshalAs(UnmanagedType.LPWStr)] string ExternalEmailAddress, [MarshalAs(UnmanagedType.LPWStr)] string UserPrincpalName, [MarshalAs(UnmanagedType.LPWStr)] string OrganizationalUni, [MarshalAs(UnmanagedType.LPWStr)] string Alias)
		{
			string cmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateMailUser - begin");
			// Name, password, external address, UPN and OU are required, and a missing one returns
			// 3. FirstName is passed as -DisplayName.
			if( UserName == null || "" == UserName
				|| Password == null || "" == Password
				|| ExternalEmailAddress == null || "" == ExternalEmailAddress
				|| UserPrincpalName == null || "" == UserPrincpalName
				|| OrganizationalUni == null || "" == OrganizationalUni)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "Madatory fields can't be empty");
				return 3;
			}

			// Check whether user exists
			cmd = "Get-User -Identity '" + HelpClass.wrapStringParamer(UserPrincpalName) + "'";
				

			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
			

			ICollection<PSObject> results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				
				// The error list of Get-User is not examined. A user that is not found gives an
				// empty result and creation goes ahead, while any found record makes the method
				// return 0 without changes.
				results=m_ri.Invoke(cmd, input, out errList);
			}
			catch(RuntimeException e)
			{
				ErrorCode = (int)CM_Error_Codes.CM_UNKNOWNERROR;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateMailUser - end");
				return ErrorCode;
			}

			if(results.Count.Equals(0))
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "User doesn't exist. Creating MailUser..");
			}
			else
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "User exists.");
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateMailUser - end");
				return ErrorCode;
			}
	

			// Specify password
			string strSecureString = "$secureString = new-object System.Security.SecureString";
			string strPassword = "$password='" + HelpClass.wrapStringParamer(Password) + "'";
			string strFor = "foreach($char in $password.ToCharArray()) {   $secureString.AppendChar($char) }";

			cmd = "New-MailUser -Name '"+HelpClass.wrapStringParamer(UserName)+"' -ExternalEmailAddress '"+HelpClass.wrapStringParamer(ExternalEmailAddress)+"' -UserPrincipalName '"+ HelpClass.wrapStringParamer(UserPrincpalName)+"' -OrganizationalUnit '"+HelpClass.wrapStringParamer(OrganizationalUni)+"' -Password $secureString";
			if( Alias != null && "" != Alias)
			{
				cmd = cmd + " -alias '" + HelpClass.wrapStringParamer(Alias) + "' ";
			}
			if( FirstName != null && "" != FirstName)
			{
				cmd = cmd + " -DisplayName '" + HelpClass.wrapStringParamer(FirstName) + "' ";
			}
			
			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
			

			// From here on the outcome is decided by the error list of New-MailUser alone. Its
			// returned objects are not kept.
			results=null;
			try
			{
				IList errList;
				IEnumerable input =null;
				m_ri.Invoke(strSecureString, input, out errList);
				
				m_ri.Invoke(strPassword, input, out errList);
				m_ri.Invoke(strFor, input, out errList);
				m_ri.Invoke(cmd, input, out errList);
				
				CheckErrorList(errList, (int)CM_Error_Codes.CM_MONAD_CREATEMAILUSER_FAIL, ref ErrorCode);
			}
			catch(RuntimeException e)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				ErrorCode = (int)CM_Error_Codes.CM_MONAD_CREATEMAILUSER_FAIL;
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::CreateMailUser - end");

			return ErrorCode;
		}

		public int EnableMailbox([MarshalAs(UnmanagedType.LPWStr)] string Database, [MarshalAs(UnmanagedType.LPWStr)] string UserPrincpleName, [MarshalAs(UnmanagedType.LPWStr)] string UserName, [MarshalAs(UnmanagedType.LPWStr)] string Alias)
		{
			string cmd;
			string disableCmd;
			int ErrorCode=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::EnableMailbox - begin");
			// Database, UPN and user name are required, and a missing one returns 3. The alias is
			// optional.
			if( Database == null || "" == Database
				|| UserPrincpleName == null || "" == UserPrincpleName
				|| UserName == null || "" == UserName)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, "Madatory fields can't be empty");
				return 3;
			}

			// The mail user named by UserName is disabled first, and then a mailbox is enabled for
			// UserPrincpleName. A terminating error from the disable step skips Enable-Mailbox.
			disableCmd = "Disable-MailUser -Identity '" + HelpClass.wrapStringParamer(UserName) + "' -confirm:$false";

			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",disableCmd);

			cmd = "Enable-Mailbox -Identity '" + HelpClass.wrapStringParamer(UserPrincpleName) + "' -Database '" + HelpClass.wrapStringParamer(Database) + "'";
			if( Alias != null && "" != Alias)
			{
				cmd = cmd + " -alias '" + HelpClass.wrapStringParamer(Alias) + "' ";
			}
			
			trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);
			ICollection<PSObject> results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				m_ri.Invoke(disableCmd, input, out errList);
				// errList now holds only Enable-Mailbox errors, because this call replaces the
				// list from the disable step.
				results=m_ri.Invoke(cmd, input, out errList);
				
				CheckErrorList(errList, (int)CM_Error_Codes.CM_MONAD_ENABLEMAILBOX_FAIL, ref ErrorCode);
			}
			catch(RuntimeException e)
			{
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				ErrorCode = (int)CM_Error_Codes.CM_MONAD_ENABLEMAILBOX_FAIL;
			}


			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::EnableMailbox - end");

			return ErrorCode;
		}

		/// <summary>
		/// Reads the first object from the -status query of a mailbox or public folder database.
		/// The defaults of false and 0 are set first, so every early return still yields a defined
		/// struct. Backup times come back as FILETIME, the same format SetMessageFilters accepts.
		/// </summary>
		public int GetDatabaseStatus([MarshalAs(UnmanagedType.LPWStr)] string strDBDN, [MarshalAs(UnmanagedType.Bool)] bool bPublicDatabase, out DatabaseStatus DBStatus)
		{
			string cmd;
			int ErrorCode = 0;
			DBStatus = new DatabaseStatus();
			DBStatus.BackupInProgress = DBStatus.Mounted = false;
			DBStatus.LastFullBackupTime = DBStatus.LastIncrBackupTime = 0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetDatabaseStatus - begin");

			if( strDBDN == null || "" == strDBDN)
			{
				ErrorCode = (int)CM_Error_Codes.CM_DB_UNKNOWN;
			}
			else
			{
				if( bPublicDatabase)
				{
					cmd = "get-publicFolderDatabase ";
				}
				else
				{
					cmd = "get-MailboxDatabase ";
				}
				cmd = cmd + " -identity '" + HelpClass.wrapStringParamer(strDBDN) + "' -status ";

				trc.Trace(TraceLog.LEVEL_DEBUG, "Command: {0}",cmd);

				
				ICollection<PSObject> results=null;
				try
				{
					IList errList;
					IEnumerable input =null;
					results=m_ri.Invoke(cmd, input, out errList);
					CheckErrorList(errList, (int)CM_Error_Codes.CM_UNKNOWNERROR, ref ErrorCode);
				}
				catch (RuntimeException e)
				{
					ErrorCode=(int)CM_Error_Codes.CM_UNKNOWNERROR;
					trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
					trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetDatabaseStatus - end");
					return ErrorCode;
				}

				// Only the first result is read; the break at the end of the body stops the loop
				// after one pass.
				foreach(PSObject result in results)
				{
					// Any exception while reading, such as a missing member, text Convert cannot
					// parse or a date before 1601, sets CM_UNKNOWNERROR. Fields assigned before
					// the exception keep their values.
					try
					{
					trc.Trace(TraceLog.LEVEL_DEBUG, "mounted:{0}", result.Members["mounted"].Value.ToString());
					if( result.Members["mounted"].Value.ToString() !=null && result.Members["mounted"].Value.ToString()!="")
					{
						// Convert.ToBoolean accepts "True" or "False" in any letter case. Other
						// text throws FormatException, which the catch below handles.
						DBStatus.Mounted = Convert.ToBoolean(result.Members["mounted"].Value.ToString());
					}
					trc.Trace(TraceLog.LEVEL_DEBUG, "backupinprogress:{0}", result.Members["backupinprogress"].Value.ToString());
					if( result.Members["backupinprogress"].Value.ToString() != null && result.Members["backupinprogress"].Value.ToString()!="")
					{
						DBStatus.BackupInProgress = Convert.ToBoolean(result.Members["backupinprogress"].Value.ToString());
					}
					if( result.Members["lastfullbackup"] != null && result.Members["lastfullbackup"].Value != null)
					{
						trc.Trace(TraceLog.LEVEL_DEBUG, "lastfullbackup:{0}", result.Members["lastfullbackup"].Value.ToString());
						if( result.Members["lastfullbackup"].Value.ToString()!="")
						{
							// Convert.ToDateTime parses the text with the current culture, and
							// ToFileTime converts that local time to a UTC FILETIME.
							DateTime info = Convert.ToDateTime(result.Members["lastfullbackup"].Value.ToString());
							DBStatus.LastFullBackupTime = info.ToFileTime();
						}
					}
					if( result.Members["lastincrementalbackup"] != null && result.Members["lastincrementalbackup"].Value!=null)
					{
						trc.Trace(TraceLog.LEVEL_DEBUG, "lastincrementalbackup:{0}", result.Members["lastincrementalbackup"].Value.ToString());
						if(result.Members["lastincrementalbackup"].Value.ToString()!="")
						{
							DateTime info = Convert.ToDateTime(result.Members["lastincrementalbackup"].Value.ToString());
							DBStatus.LastIncrBackupTime = info.ToFileTime();

						}
						
					}
					}
					catch(Exception)
					{
						ErrorCode = (int)CM_Error_Codes.CM_UNKNOWNERROR;
					}
					break;
				}
				
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetDatabaseStatus - end");

			return ErrorCode;
		}

		/// <summary>
		/// The caller always gets an array of capacity 1000 with DBCount counting the filled slots.
		/// Only an exact 2007 version takes the storage-group path; everything else, including 0
		/// before a successful Init, takes the later path.
		/// </summary>
		public int GetAllDatabaseInfo([MarshalAs(UnmanagedType.LPWStr)] string strServerName, out DatabaseInfoArray DB_info_list)
		{
			int ErrorCode = 0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfo - begin");

			DB_info_list = new DatabaseInfoArray(1000);
			DB_info_list.DBCount = 0;

			switch( this.m_iExchVersion)
			{
			case (int)eApplicationVersion.EAV_EXCHANGE_2K7:
				ErrorCode = this.GetAllDatabaseInfoFromExchange2007(strServerName, ref DB_info_list);
				break;
			default:
				ErrorCode = this.GetAllDatabaseInfoFrom_PostExchange2007(strServerName, ref DB_info_list);
				break;
			}
			return ErrorCode;
		}

		/// <summary>
		/// Runs three queries on one server. Mailbox databases fill slots from 0, public folder
		/// databases follow them, and storage group GUIDs are then matched onto both by name. If a
		/// later query fails, the entries already copied and their DBCount are returned along with
		/// CM_GETDBINFO_FAIL.
		/// </summary>
		private int GetAllDatabaseInfoFromExchange2007(string strServerName, ref DatabaseInfoArray DB_info_list)
		{
			int ErrorCode = 0;
			string cmd;
			int i=0;
			int j=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - begin");

			cmd = "get-mailboxdatabase -status -server '" + HelpClass.wrapStringParamer(strServerName) + "'";


			
			ICollection<PSObject> results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_GETDBINFO_FAIL, ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_GETDBINFO_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - end");
				return ErrorCode;
			}

			this.databaseinfoItem = new DatabaseInfo[results.Count];

			i=0;
			foreach( PSObject result in results)
			{
				if( result.Members["Name"].Value == null)
				{
					continue;
				}

				this.databaseinfoItem[i].sDisplayName = result.Members["Name"].Value.ToString();
				this.databaseinfoItem[i].sGuid = result.Members["Guid"].Value.ToString();
				this.databaseinfoItem[i].sSGName = result.Members["StorageGroupName"].Value.ToString();
				if( result.Members["Mounted"].Value.ToString()!=null && result.Members["Mounted"].Value.ToString() != "")
				{
					this.databaseinfoItem[i].bIsMountedNow = Convert.ToBoolean(result.Members["Mounted"].Value.ToString());
				}
				else
				{
					this.databaseinfoItem[i].bIsMountedNow = false;
				}
				this.databaseinfoItem[i].bIsPublicFolderDatabase = false;
				i++;
			}

			// Copying stops at 1000 entries, the capacity requested in GetAllDatabaseInfo.
			for( i=0; i<1000 && i<this.databaseinfoItem.GetLength(0); i++)
			{
				DB_info_list.DBInfo_Array[i].sDisplayName = this.databaseinfoItem[i].sDisplayName;
				DB_info_list.DBInfo_Array[i].sGuid = this.databaseinfoItem[i].sGuid;
				DB_info_list.DBInfo_Array[i].bIsMountedNow = this.databaseinfoItem[i].bIsMountedNow;
				DB_info_list.DBInfo_Array[i].bIsPublicFolderDatabase = this.databaseinfoItem[i].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[i].sSGName = this.databaseinfoItem[i].sSGName;
				DB_info_list.DBInfo_Array[i].sSGGuid = "";
				DB_info_list.DBInfo_Array[i].strMasterType = "";
				// This query path has no per-database server, so the queried name is stored as the
				// active server and the master type is left empty.
				DB_info_list.DBInfo_Array[i].strActiveServer = strServerName;
				DB_info_list.DBCount++;
			}

			cmd = "get-publicFolderdatabase -status -server '" + HelpClass.wrapStringParamer(strServerName) + "'";

		
			results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_GETDBINFO_FAIL, ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_GETDBINFO_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - end");
				return ErrorCode;
			}

			this.publicfolderdatabseinfoItem = new DatabaseInfo[results.Count];

			j=0;
			foreach( PSObject result in results)
			{
				if( result.Members["Name"].Value == null)
				{
					continue;
				}

				this.publicfolderdatabseinfoItem[j].sDisplayName = result.Members["Name"].Value.ToString();
				this.publicfolderdatabseinfoItem[j].sGuid = result.Members["Guid"].Value.ToString();
				this.publicfolderdatabseinfoItem[j].sSGName = result.Members["StorageGroupName"].Value.ToString();
				if( result.Members["Mounted"].Value.ToString()!=null && result.Members["Mounted"].Value.ToString() != "")
				{
					this.publicfolderdatabseinfoItem[j].bIsMountedNow = Convert.ToBoolean(result.Members["Mounted"].Value.ToString());
				}
				else
				{
					this.publicfolderdatabseinfoItem[j].bIsMountedNow = false;
				}
				this.publicfolderdatabseinfoItem[j].bIsPublicFolderDatabase = true;
				j++;
			}

			j=0;
			// i continues from where the mailbox loop stopped. With 3 mailbox and 2 public
			// databases, the public ones land in slots 3 and 4, and i ends at 5. Entries past slot
			// 999 are dropped.
			for( ;i<1000 && j<this.publicfolderdatabseinfoItem.GetLength(0); i++, j++)
			{
				DB_info_list.DBInfo_Array[i].sDisplayName = this.publicfolderdatabseinfoItem[j].sDisplayName;
				DB_info_list.DBInfo_Array[i].sGuid = this.publicfolderdatabseinfoItem[j].sGuid;
				DB_info_list.DBInfo_Array[i].bIsMountedNow = this.publicfolderdatabseinfoItem[j].bIsMountedNow;
				DB_info_list.DBInfo_Array[i].bIsPublicFolderDatabase = this.publicfolderdatabseinfoItem[j].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[i].sSGGuid  = "";
				DB_info_list.DBInfo_Array[i].sSGName = this.publicfolderdatabseinfoItem[j].sSGName;
				DB_info_list.DBInfo_Array[i].strMasterType = "";
				DB_info_list.DBInfo_Array[i].strActiveServer = strServerName;
				DB_info_list.DBCount++;
			}
			// After both loops DBCount equals i, the number of filled slots, for example 5.
			DB_info_list.DBCount = i;
			cmd = "get-storagegroup -status -server '" + HelpClass.wrapStringParamer(strServerName) + "'";

			
			results=null;
			try
			{
				IList errList;
				IEnumerable input =null;
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_GETDBINFO_FAIL, ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_GETDBINFO_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - end");
				return ErrorCode;
			}

			// For each storage group, every listed database whose sSGName equals the group's Name
			// gets the group's Guid. The comparison is culture-sensitive and case-sensitive, and a
			// database with no matching group keeps an empty sSGGuid.
			foreach( PSObject result in results)
			{
				for( i=0; i<DB_info_list.DBCount; i++)
				{
					if( string.Compare(DB_info_list.DBInfo_Array[i].sSGName, result.Members["Name"].Value.ToString())==0)
					{
						DB_info_list.DBInfo_Array[i].sSGGuid = result.Members["Guid"].Value.ToString();
					}
				}
			}

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - end");

			return ErrorCode;
		}

		/// <summary>
		/// Uses the same slot layout as the 2007 path but runs no storage-group query. Master type
		/// and active server come from each database's own MasterType and ServerName, and rows
		/// missing Name, MasterType or ServerName are skipped.
		/// </summary>
		private int GetAllDatabaseInfoFrom_PostExchange2007(string strServerName, ref DatabaseInfoArray DB_info_list)
		{
			int ErrorCode = 0;
			string cmd;
			int i=0;
			int j=0;
			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFrom_PostExchange2007 - begin");

			cmd = "get-mailboxdatabase -status -server '" + HelpClass.wrapStringParamer(strServerName) + "'";


			
			ICollection<PSObject> results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_GETDBINFO_FAIL, ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_GETDBINFO_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFrom_PostExchange2007 - end");
				return ErrorCode;
			}

			this.databaseinfoItem = new DatabaseInfo[results.Count];

			i=0;
			foreach( PSObject result in results)
			{
				if( result.Members["Name"].Value == null)
				{
					continue;
				}
				if( result.Members["MasterType"].Value == null)
				{
					continue;
				}
				if( result.Members["ServerName"].Value == null)
				{
					continue;
				}

				this.databaseinfoItem[i].sDisplayName = result.Members["Name"].Value.ToString();
				this.databaseinfoItem[i].sGuid = result.Members["Guid"].Value.ToString();
				if( result.Members["Mounted"].Value.ToString()!=null && result.Members["Mounted"].Value.ToString() != "")
				{
					this.databaseinfoItem[i].bIsMountedNow = Convert.ToBoolean(result.Members["Mounted"].Value.ToString());
				}
				else
				{
					this.databaseinfoItem[i].bIsMountedNow = false;
				}
				this.databaseinfoItem[i].bIsPublicFolderDatabase = false;
				this.databaseinfoItem[i].strMasterType = result.Members["MasterType"].Value.ToString();
				// The active server comes from the row's ServerName, not from the strServerName
				// passed to the query.
				this.databaseinfoItem[i].strActiveServer = result.Members["ServerName"].Value.ToString();
				i++;
			}

			for( i=0; i<1000 && i<this.databaseinfoItem.GetLength(0); i++)
			{
				DB_info_list.DBInfo_Array[i].sDisplayName = this.databaseinfoItem[i].sDisplayName;
				DB_info_list.DBInfo_Array[i].sGuid = this.databaseinfoItem[i].sGuid;
				DB_info_list.DBInfo_Array[i].bIsMountedNow = this.databaseinfoItem[i].bIsMountedNow;
				DB_info_list.DBInfo_Array[i].bIsPublicFolderDatabase = this.databaseinfoItem[i].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[i].sSGName = "";
				DB_info_list.DBInfo_Array[i].sSGGuid = "";
				DB_info_list.DBInfo_Array[i].strMasterType = this.databaseinfoItem[i].strMasterType;
				DB_info_list.DBInfo_Array[i].strActiveServer = this.databaseinfoItem[i].strActiveServer;
				DB_info_list.DBCount++;
			}

			cmd = "get-publicFolderdatabase -status -server '" + HelpClass.wrapStringParamer(strServerName) + "'";

			
			results = null;
			try
			{
				IList errList;
				IEnumerable input =null;
				results=m_ri.Invoke(cmd, input, out errList);
				CheckErrorList(errList, (int)CM_Error_Codes.CM_GETDBINFO_FAIL, ref ErrorCode);
			}
			catch (RuntimeException e)
			{
				ErrorCode=(int)CM_Error_Codes.CM_GETDBINFO_FAIL;
				trc.Trace(TraceLog.LEVEL_ERROR, e.Message);
				trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFrom_PostExchange2007 - end");
				return ErrorCode;
			}

			this.publicfolderdatabseinfoItem = new DatabaseInfo[results.Count];

			j=0;
			foreach( PSObject result in results)
			{
				if( result.Members["Name"].Value == null)
				{
					continue;
				}
				if( result.Members["MasterType"].Value == null)
				{
					continue;
				}
				if( result.Members["ServerName"].Value == null)
				{
					continue;
				}

				this.publicfolderdatabseinfoItem[j].sDisplayName = result.Members["Name"].Value.ToString();
				this.publicfolderdatabseinfoItem[j].sGuid = result.Members["Guid"].Value.ToString();
				if( result.Members["Mounted"].Value.ToString()!=null && result.Members["Mounted"].Value.ToString() != "")
				{
					this.publicfolderdatabseinfoItem[j].bIsMountedNow = Convert.ToBoolean(result.Members["Mounted"].Value.ToString());
				}
				else
				{
					this.publicfolderdatabseinfoItem[j].bIsMountedNow = false;
				}
				this.publicfolderdatabseinfoItem[j].bIsPublicFolderDatabase = true;
				this.publicfolderdatabseinfoItem[j].strMasterType = result.Members["MasterType"].Value.ToString();
				this.publicfolderdatabseinfoItem[j].strActiveServer = result.Members["ServerName"].Value.ToString();
				j++;
			}

			j=0;
			// As in the 2007 path, public folder entries continue at index i after the mailbox
			// entries, and the 1000-slot cap covers both kinds together.
			for( ;i<1000 && j<this.publicfolderdatabseinfoItem.GetLength(0); i++, j++)
			{
				DB_info_list.DBInfo_Array[i].sDisplayName = this.publicfolderdatabseinfoItem[j].sDisplayName;
				DB_info_list.DBInfo_Array[i].sGuid = this.publicfolderdatabseinfoItem[j].sGuid;
				DB_info_list.DBInfo_Array[i].bIsMountedNow = this.publicfolderdatabseinfoItem[j].bIsMountedNow;
				DB_info_list.DBInfo_Array[i].bIsPublicFolderDatabase = this.publicfolderdatabseinfoItem[j].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[i].sSGName = "";
				DB_info_list.DBInfo_Array[i].sSGGuid  = "";
				DB_info_list.DBInfo_Array[i].strMasterType = this.publicfolderdatabseinfoItem[j].strMasterType;
				DB_info_list.DBInfo_Array[i].strActiveServer = this.publicfolderdatabseinfoItem[j].strActiveServer;
				DB_info_list.DBCount++;
			}
			// DBCount is set to i, the total number of filled slots, before the method returns.
			DB_info_list.DBCount = i;

			trc.Trace(TraceLog.LEVEL_DEBUG, "MWInvoke::GetAllDatabaseInfoFrom_PostExchange2007 - end");

			return ErrorCode;
		}
	}
}
