// Stand-in for SharePoint Online's client object model (CSOM): the enumerations the project names. FieldType keeps
// CSOM's numeric order (the catalogs store field types as numbers); the others keep the service's values.
namespace Microsoft.SharePoint.Client
{
    public enum FieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Currency = 10,
        URL = 11,
        Computed = 12,
        Threading = 13,
        Guid = 14,
        MultiChoice = 15,
        GridChoice = 16,
        Calculated = 17,
        File = 18,
        Attachments = 19,
        User = 20,
        Recurrence = 21,
        CrossProjectLink = 22,
        ModStat = 23,
        Error = 24,
        ContentTypeId = 25,
        PageSeparator = 26,
        ThreadIndex = 27,
        WorkflowStatus = 28,
        AllDayEvent = 29,
        WorkflowEventType = 30,
        Geolocation = 31,
        OutcomeChoice = 32,
        Location = 33,
        Thumbnail = 34,
        MaxItems = 35,
    }

    public enum ViewType
    {
        None = 0,
        Html = 1,
        Grid = 2048,
        Recurrence = 8193,
        Chart = 131072,
        Calendar = 524288,
        Gantt = 67108864,
    }

    public enum ViewScope
    {
        DefaultValue = 0,
        Recursive = 1,
        RecursiveAll = 2,
        FilesOnly = 3,
    }

    public enum ListPageRenderType
    {
        Undefined = 0,
        MultipeWePart = 1,
        HasBusinessDataWebPart = 2,
        HasTaskActivitiesWebPart = 3,
        HasUnsupportedWebPart = 4,
        Modern = 5,
    }

    public enum FileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1,
        Web = 2,
    }

    public enum BaseType
    {
        None = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        Unused = 2,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5,
    }

    public enum RoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6,
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2,
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2,
    }

    public enum FileLevel
    {
        Published = 1,
        Draft = 2,
        Checkout = 255,
    }

    public enum CustomizedPageStatus
    {
        None = 0,
        Uncustomized = 1,
        Customized = 2,
    }

    [System.Flags]
    public enum AddFieldOptions
    {
        DefaultValue = 0,
        AddToDefaultContentType = 1,
        AddToNoContentType = 2,
        AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8,
        AddFieldToDefaultView = 16,
        AddFieldCheckDisplayName = 32,
    }

    public enum ShowInFiltersPaneStatus
    {
        Auto = 0,
        Pinned = 1,
        Removed = 2,
    }

    public enum QuickLaunchOptions
    {
        Off = 0,
        On = 1,
        DefaultValue = 2,
    }

    public enum DraftVisibilityType
    {
        Reader = 0,
        Author = 1,
        Approver = 2,
    }

    public enum ListExperience
    {
        Auto = 0,
        NewExperience = 1,
        ClassicExperience = 2,
    }

    public enum BrowserFileHandling
    {
        Permissive = 0,
        Strict = 1,
    }

    public enum CommentsDisabledScope
    {
        None = 0,
        Item = 1,
        Tenant = 2,
    }

    public enum ChangeType
    {
        NoChange = 0,
        Add = 1,
        Update = 2,
        DeleteObject = 3,
        Rename = 4,
        MoveAway = 5,
        MoveInto = 6,
        Restore = 7,
        RoleAdd = 8,
        RoleDelete = 9,
        RoleUpdate = 10,
        AssignmentAdd = 11,
        AssignmentDelete = 12,
        MemberAdd = 13,
        MemberDelete = 14,
        SystemUpdate = 15,
        Navigation = 16,
        ScopeAdd = 17,
        ScopeDelete = 18,
        ListContentTypeAdd = 19,
        ListContentTypeDelete = 20,
        Dirty = 21,
        Activity = 22,
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    [System.Flags]
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15,
    }
}
