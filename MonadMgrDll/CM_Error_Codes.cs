using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace MonadMgrDlls
{
    /**********************************************************
    *Error codes
    *************************************************************/
    public enum CM_Error_Codes
    {
        /*************/
        /*CM_SUCCESS */
        /*************/
        CM_SUCCESS,

        /*************/
        /*CM_UNKNOWNERROR*/
        /*************/
        CM_UNKNOWNERROR,
    
        /*************/
        /*CM_USER_UNKNOWN*/
        /*************/
        CM_USER_UNKNOWN,

        /*************/
        /*CM_DB_UNKNOWN*/
        /*************/
        CM_DB_UNKNOWN,

        /*************/
        /*CM_MB_UNKNOWN*/
        /*************/
        CM_MB_UNKNOWN,
        
        /*************/
        /*CM_SG_UNKNOWN*/
        /*************/
        CM_SG_UNKNOWN,

        /*************/
        /*CM_EDB_UNKNOWN*/
        /*************/
        CM_EDB_UNKNOWN,

        /*************/
        /*CM_SERVER_UNKNOWN*/
        /*************/
        CM_SERVER_UNKNOWN,

        /*************/
        /*CM_MOUNT_FAIL*/
        /*************/
        CM_MOUNT_FAIL,

        /*************/
        /*CM_DISMOUNT_FAIL*/
        /*************/
        CM_DISMOUNT_FAIL,

        /*************/
        /*CM_MOVEMAILBOX_FAIL*/
        /*************/
        CM_MOVEMAILBOX_FAIL,

        /*************/
        /*CM_SETWRITEOPTION_FAIL*/
        /*************/
        CM_SETWRITEOPTION_FAIL,

        /*************/
        /*CM_GETMAILBOXLIST_FAIL*/
        /*************/
        CM_GETMAILBOXLIST_FAIL,

        /*************/
        /*CM_GETMAILBOXTABLE_FAIL*/
        /*************/
        CM_GETMAILBOXTABLE_FAIL,

        /*************/
        /*CM_DATABASELIST_FAIL*/
        /*************/
        CM_DATABASELIST_FAIL,

        /*************/
        /*CM_STORAGEGROUPLIST_FAIL*/
        /*************/
        CM_STORAGEGROUPLIST_FAIL,

        /*************/
        /*CM_TARGETDB_UNKNOWN*/
        /*************/
        CM_TARGETDB_UNKNOWN,

        /*************/
        /*CM_TARGETSG_UNKNOWN*/
        /*************/
        CM_TARGETSG_UNKNOWN,

        /*************/
        /*CM_TARGETSERVER_UNKNOWN*/
        /*************/
        CM_TARGETSERVER_UNKNOWN,

        /*************/
        /*CM_ENABLEDATABASECOPY_FAIL*/
        /*************/
        CM_ENABLEDATABASECOPY_FAIL,

        /*************/
        /*CM_ENABLESGCOPY_FAIL */
        /*************/
        CM_ENABLESGCOPY_FAIL,
        
        /*************/
        /*CM_SUSPENDSGCOPY_FAIL*/
        /*************/
        CM_SUSPENDSGCOPY_FAIL,
        
        /*************/
        /*CM_RESUMESGCOPY_FAIL*/
        /*************/
        CM_RESUMESGCOPY_FAIL,
            
        /*************/
        /*CM_CREATERSGGROUP_FAIL*/
        /*************/
        CM_CREATERSGGROUP_FAIL,
            
        /*************/
        /*CM_CREATERSGDBGROUP_FAIL*/
        /*************/
        CM_CREATERSGDBGROUP_FAIL,
        
        /*************/
        /*CM_GETRSGGROUP_FAIL*/
        /*************/
        CM_GETRSGGROUP_FAIL,
            
        /*************/
        /*CM_CREATERSGDB_FAIL*/
        /*************/
        CM_CREATERSGDB_FAIL,
        
        /*************/
        /*CM_MONADCOMMAND_FAIL*/
        /*************/
        CM_MONADCOMMAND_FAIL,
        
        /*************/
        /*CM_COPYSTATUS_FAIL*/
        /*************/
        CM_COPYSTATUS_FAIL,

        /*************/
        /*CM_RESTOREMAILBOX_FAIL*/
        /*************/
        CM_RESTOREMAILBOX_FAIL,
            
        /*************/
        /*CM_MOREMAILBOXES*/
        /*************/
        CM_MOREMAILBOXES,
            
        /*************/
        /*CM_GETDBINFO_FAIL*/
        /*************/
        CM_GETDBINFO_FAIL,
            
        /*************/
        /*CM_MOREDATABASE*/
        /*************/
        CM_MOREDATABASE,
            
        /*************/
        /*CM_MONAD_MOUNT_FAIL*/
        /*************/
        CM_MONAD_MOUNT_FAIL,

        /****************/
        /*CM_MONAD_DISMOUNT_FAIL*/
        /****************/
        CM_MONAD_DISMOUNT_FAIL,
        
        /****************/
        /*CM_MONAD_MOVEMAILBOX_FAIL*/
        /****************/
        CM_MONAD_MOVEMAILBOX_FAIL,
             
        /****************/
        /*CM_MONAD_SETWRITEOPTION_FAIL*/
        /****************/
        CM_MONAD_SETWRITEOPTION_FAIL,
              
        /****************/
        /*CM_MONAD_GETMAILBOXLIST_FAIL*/
        /****************/
        CM_MONAD_GETMAILBOXLIST_FAIL,
              
        /****************/
        /*CM_MONAD_GETMAILBOXTABLE_FAIL*/
        /****************/
        CM_MONAD_GETMAILBOXTABLE_FAIL,
              
        /****************/
        /*CM_MONAD_DATABASELIST_FAIL*/
        /****************/
        CM_MONAD_DATABASELIST_FAIL,
              
        /****************/
        /*CM_MONAD_STORAGEGROUPLIST_FAIL*/
        /****************/
        CM_MONAD_STORAGEGROUPLIST_FAIL,
              
        /****************/
        /*CM_MONAD_TARGETDB_UNKNOWN*/
        /****************/
        CM_MONAD_TARGETDB_UNKNOWN,
              
        /****************/
        /*CM_MONAD_TARGETSG_UNKNOWN*/
        /****************/
        CM_MONAD_TARGETSG_UNKNOWN,
        
        /****************/
        /*CM_MONAD_TARGETSERVER_UNKNOWN*/
        /****************/
        CM_MONAD_TARGETSERVER_UNKNOWN,
        
        /****************/
        /*CM_MONAD_ENABLEDATABASECOPY_FAIL*/
        /****************/
        CM_MONAD_ENABLEDATABASECOPY_FAIL,

        /****************/
        /*CM_MONAD_ENABLESGCOPY_FAIL*/
        /****************/
        CM_MONAD_ENABLESGCOPY_FAIL,

        /****************/
        /*CM_MONAD_SUSPENDSGCOPY_FAIL*/
        /****************/
        CM_MONAD_SUSPENDSGCOPY_FAIL,

        /****************/
        /*CM_MONAD_RESUMESGCOPY_FAIL*/
        /****************/
        CM_MONAD_RESUMESGCOPY_FAIL,
            
        /****************/
        /*CM_MONAD_CREATERSGGROUP_FAIL*/
        /****************/
        CM_MONAD_CREATERSGGROUP_FAIL,

        /****************/
        /*CM_MONAD_CREATERSGDBGROUP_FAIL*/
        /****************/
        CM_MONAD_CREATERSGDBGROUP_FAIL,

        /****************/
        /*CM_MONAD_GETRSGGROUP_FAIL*/
        /****************/
        CM_MONAD_GETRSGGROUP_FAIL,
         
        /****************/
        /*CM_MONAD_CREATERSGDB_FAIL*/
        /****************/
        CM_MONAD_CREATERSGDB_FAIL,
            
        /****************/
        /*CM_MONAD_CREATEMAILBOX_FAIL*/
        /****************/
        CM_MONAD_CREATEMAILBOX_FAIL,

        /****************/
        /*CM_MONAD_CREATEMAILUSER_FAIL*/
        /****************/
        CM_MONAD_CREATEMAILUSER_FAIL,

        /****************/
        /*CM_MONAD_ENABLEMAILBOX_FAIL*/
        /****************/
        CM_MONAD_ENABLEMAILBOX_FAIL,

        /****************/
        /*CM_MONAD_RESTOREMAILBOX_FAIL*/
        /****************/
        CM_MONAD_RESTOREMAILBOX_FAIL,

        /****************/
        /*CM_MONAD_COPYSTATUS_FAIL*/
        /****************/
        CM_MONAD_COPYSTATUS_FAIL,
       
        /****************/
        /*CM_MONAD_MONADCOMMAND_FAIL*/
        /****************/
        CM_MONAD_MONADCOMMAND_FAIL,
              
        /****************/
        /*CM_MONAD_INIT_FAIL*/
        /****************/
        CM_MONAD_INIT_FAIL
    }
}
