/*
 * Declares the shapes the UpgradeTable service returns: for each Ref or Setup table, a reply model
 * pairing the shared CommonSession with RowsList, and a row model whose properties are that
 * table's columns. String properties start as empty strings and lists as empty lists, while
 * numeric, flag and date properties take the language defaults of 0, false and DateTime.MinValue
 * when a reply leaves them out.
 */
using System;
using System.Collections.Generic;
using MMLibW;

/*
 * Row and reply models of the UpgradeTable service: one row model per Ref/Setup table, with the
 * columns its Upgrade* routine binds, and one reply model holding the rows.
*/

namespace MMLibD
{
    /// <summary>
    /// RowsList is created with the object, so a reply holding no rows gives an empty list to loop
    /// over, not null; the same holds for every reply model below.
    /// </summary>
    public class UpgradeRefApplicationReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefApplicationModel> RowsList { get; set; } = new List<RefApplicationModel>();
    }

    /// <summary>
    /// A RefApplication row carries both the numeric ApplicationId and the text ApplicationKeyword;
    /// ApplicationLookupModel in ServiceModels holds the same pair.
    /// </summary>
    public class RefApplicationModel
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; } = "";
        public string ApplicationKeyword { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Hash and Salt are plain strings; nothing in these models checks or derives them.
        /// </summary>
        public string Hash { get; set; } = "";
        public string Salt { get; set; } = "";
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        /// <summary>
        /// CreateDate and UpdateDate are non-nullable, so a row sent without them holds
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefApplicationExecutableReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefApplicationExecutableModel> RowsList { get; set; } = new List<RefApplicationExecutableModel>();
    }

    /// <summary>
    /// The pair ApplicationId and ExecutableId is what DbGetExecutables joins on when it reads
    /// ExecutableKeyword from RefApplicationExecutable.
    /// </summary>
    public class RefApplicationExecutableModel
    {
        public int ApplicationId { get; set; }
        public int ExecutableId { get; set; }
        public string ExecutableName { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string ExecutableKeyword { get; set; } = "";
        public string Description { get; set; } = "";
        public string FileOrURL { get; set; } = "";
        /// <summary>
        /// WebsiteInd, BatchFriendlyInd and AssistAvailInd are plain bools, so a row missing any of
        /// them reads false.
        /// </summary>
        public bool WebsiteInd { get; set; }
        public bool BatchFriendlyInd { get; set; }
        public bool AssistAvailInd { get; set; }
        public string Hash { get; set; } = "";
        public string Salt { get; set; } = "";
        /// <summary>
        /// This DisabledInd belongs to the Ref row; DbGetExecutables filters on the user table's
        /// own DisabledInd, not this one.
        /// </summary>
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefIndustryReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefIndustryModel> RowsList { get; set; } = new List<RefIndustryModel>();
    }

    /// <summary>
    /// RefIndustry rows have IndustryId and IndustryKeyword; RefIndustryAreaModel below repeats
    /// IndustryId next to its own IndustryAreaId.
    /// </summary>
    public class RefIndustryModel
    {
        public int IndustryId { get; set; }
        public string IndustryName { get; set; } = "";
        public string IndustryKeyword { get; set; } = "";
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefIndustryAreaReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefIndustryAreaModel> RowsList { get; set; } = new List<RefIndustryAreaModel>();
    }

    public class RefIndustryAreaModel
    {
        /// <summary>
        /// Each area row carries the IndustryId of its industry as well as IndustryAreaId, so areas
        /// can be matched to RefIndustryModel rows by that value.
        /// </summary>
        public int IndustryId { get; set; }
        public int IndustryAreaId { get; set; }
        public string AreaName { get; set; } = "";
        public string AreaKeyword { get; set; } = "";
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefPreferenceDataTypeReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefPreferenceDataTypeModel> RowsList { get; set; } = new List<RefPreferenceDataTypeModel>();
    }

    public class RefPreferenceDataTypeModel
    {
        /// <summary>
        /// DataTypeId shares its name with the DataTypeId column of RefPreferencesModel.
        /// </summary>
        public int DataTypeId { get; set; }
        public string DataTypeName { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string Keyword { get; set; } = "";
        public string Description { get; set; } = "";
        public int SortSeq { get; set; }
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefPreferenceSubjectReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefPreferenceSubjectModel> RowsList { get; set; } = new List<RefPreferenceSubjectModel>();
    }

    public class RefPreferenceSubjectModel
    {
        /// <summary>
        /// PreferenceSubjectId has the same name as the first of the three subject id columns of
        /// RefPreferencesModel.
        /// </summary>
        public int PreferenceSubjectId { get; set; }
        public string SubjectName { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string Keyword { get; set; } = "";
        public int SortSeq { get; set; }
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefPreferencesReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefPreferencesModel> RowsList { get; set; } = new List<RefPreferencesModel>();
    }

    /// <summary>
    /// A preference row names an ApplicationId and ExecutableId pair as in
    /// RefApplicationExecutableModel, up to three subject ids, and a DataTypeId; the extra subject
    /// ids are ordinary ints, so an unset one reads 0.
    /// </summary>
    public class RefPreferencesModel
    {
        public int ApplicationId { get; set; }
        public int ExecutableId { get; set; }
        public int PreferenceSubjectId { get; set; }
        public int PreferenceSubjectId2 { get; set; }
        public int PreferenceSubjectId3 { get; set; }
        public string Keyword { get; set; } = "";
        public string PreferenceName { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string Description { get; set; } = "";
        public int SortSeq { get; set; }
        public bool SystemOnlyInd { get; set; }
        public int DataTypeId { get; set; }
        /// <summary>
        /// Value is held as a string whatever DataTypeId says; nothing in this model converts it.
        /// </summary>
        public string Value { get; set; } = "";
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefTopicReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefTopicModel> RowsList { get; set; } = new List<RefTopicModel>();
    }

    /// <summary>
    /// RefTopicModel has the same id, name, keyword and DisabledInd layout as RefIndustryModel.
    /// </summary>
    public class RefTopicModel
    {
        public int TopicId { get; set; }
        public string TopicName { get; set; } = "";
        public string TopicKeyword { get; set; } = "";
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeRefWeekdayReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<RefWeekdayModel> RowsList { get; set; } = new List<RefWeekdayModel>();
    }

    /// <summary>
    /// Weekday rows differ from the rest: they have no DisabledInd, and carry WeekdayNo with long
    /// and short names instead of a keyword.
    /// </summary>
    public class RefWeekdayModel
    {
        public int WeekdayNo { get; set; }
        public string WeekdayLongName { get; set; } = "";
        public string WeekdayShortName { get; set; } = "";
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    /// <summary>
    /// The two Setup replies follow the same CommonSession and RowsList pattern as the Ref replies
    /// above.
    /// </summary>
    public class UpgradeSetupAutomationEditReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<SetupAutomationEditModel> RowsList { get; set; } = new List<SetupAutomationEditModel>();
    }

    public class SetupAutomationEditModel
    {
        public int AutomationEditId { get; set; }
        public string EditName { get; set; } = "";
        public string EditKeyword { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// TaskType is free text, unlike the numeric ids elsewhere; these models put no limit on
        /// its values.
        /// </summary>
        public string TaskType { get; set; } = "";
        public int SortSeq { get; set; }
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class UpgradeSetupAutomationFrequencyReturnModel
    {
        public WebServiceCommonModel CommonSession { get; set; } = new WebServiceCommonModel();
        public List<SetupAutomationFrequencyModel> RowsList { get; set; } = new List<SetupAutomationFrequencyModel>();
    }

    /// <summary>
    /// SetupAutomationFrequencyModel has the same layout as SetupAutomationEditModel without
    /// TaskType: an id, a name, a keyword, a description and SortSeq.
    /// </summary>
    public class SetupAutomationFrequencyModel
    {
        public int FrequencyId { get; set; }
        public string FrequencyName { get; set; } = "";
        public string FrequencyKeyword { get; set; } = "";
        public string Description { get; set; } = "";
        public int SortSeq { get; set; }
        public bool DisabledInd { get; set; }
        public int CreateId { get; set; }
        public DateTime CreateDate { get; set; }
        public int UpdateId { get; set; }
        public DateTime UpdateDate { get; set; }
    }
}
