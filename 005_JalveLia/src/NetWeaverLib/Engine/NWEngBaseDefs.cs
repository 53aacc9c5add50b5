/*
 * Declares the enumerations, callback delegates and two one-method interfaces used across the
 * engine, with no executable logic. Several enums fix explicit numbers, so renumbering or
 * reordering members changes the integers they convert to. The enums without explicit values are
 * numbered 0 upward in declared order, so inserting a member in the middle shifts every later
 * value.
 */
#region JalveLia

using System;
using JalveLia.Dialog;
using JalveLia.Lists;
using JalveLia.Types;
using static JalveLia.DotNetHelpers.SysUtils;

#endregion JalveLia

namespace NetWeaver2.Engine
{
    #region Enums and Typedefs

    /// <summary>
    /// Aggregation types.
    /// </summary>
    public enum AggregationType
    {
        /// <summary>
        /// none is 0, so an uninitialised AggregationType field reads as none.
        /// </summary>
        none,
        avg,
        count,
        max,
        min,
        stdev,
        sum,
        var_
    }
    
    /// <summary>
    /// Organization flags (pre v5).
    ///
    /// Used to coerce nodes (goals, vars) to a pre-defined data type for v4.
    /// </summary>
    public enum NW_OriginFlags
    {
        /// <summary>
        /// 0 is the default value of this enum.
        /// </summary>
        org_unknown = 0,
        org_string = 1, // str value
        org_float = 2, // flt attr
        org_logical = 3, // one of: 0.0, 1.0, or 0.5 attr
    }

    /// <summary>
    /// For backward compatibility.
    /// </summary>
    public enum NW_UseFlags
    {
        /// <summary>
        /// Explicit values 0 to 7 with no gaps.
        /// </summary>
        use_unknown = 0,
        use_case_sensitive = 1,
        use_numeric = 2,
        use_affirmative = 3,
        use_negative = 4,
        use_constant = 5,
        use_boolean = 6,
        use_numeric_boolean = 7,
    }

    /// <summary>
    /// Matches only for V4 Legacy Reasons.
    /// </summary>
    public enum NW_ShapeTypes
    {
        /// <summary>
        /// Explicit values 0 to 7; NW_NO_SHAPE is the default.
        /// </summary>
        NW_NO_SHAPE = 0,
        NW_DEFAULT_SHAPE = 1,
        NW_SOR = 2,
        NW_VALUE_ROUND_RECT = 3,
        NW_GOAL_OVAL = 4,
        NW_FUZZY_CURVE = 5,
        NW_SWITCH_RECT = 6,
        NW_COMPARE_RECT = 7,
    }

    /// <summary>
    /// Legacy color schemes.
    /// </summary>
    public enum NW_ColorSchemes
    {
        /// <summary>
        /// Implicit values 0 to 5, in declared order.
        /// </summary>
        nwcs_Legacy,
        nwcs_StopLightClasses,
        nwcs_StopLightRamp,
        nwcs_FromLegend,
        nwcs_FromLegendWDD,
        nwcs_BW,
    }

    //IDL:NW_STYLE:IDL+
    /// <summary>
    /// Document visibility.
    /// </summary>
    public enum NW_DocVisibility
    {
        /// <summary>
        /// Implicit values 0, 1 and 2, in declared order.
        /// </summary>
        doc_visibility_public,
        doc_visibility_development,
        doc_visibility_private,
    }
    //IDL:NW_STYLE:IDL-

    #endregion Enums and Typedefs

    #region NW_LegacyCodes

    /// <summary>
    /// Tokens for use with the parser.
    /// </summary>
    public enum NW_LegacyCodes
    {
        #region Numeric bogus legacy code

        /// <summary>
        /// Not legacy in the set.
        /// </summary>
        _BOGUS = -1,

        #endregion Numeric bogus legacy code

        #region BADA

        _TEXT = 0, // do not remove this
        /// <summary>
        /// Codes from _TEXT up to _LAST run from 0 to 90 with no gaps. _BOGUS at -1 sits outside
        /// that range.
        /// </summary>
        _NEQ = 1,

        _SCRIPT_COMMENT = 2,
        _BEGIN = 3,
        _END = 4,

        _MULT = 5,
        _ADD = 6,
        _SUB = 7,
        _DIV = 8,

        _LT = 9,
        _LE = 10,
        _EQ = 11,
        _EQQ = 12,
        _GT = 13,
        _GE = 14,

        _ABS = 15,
        _ACOS = 16,
        _AFFIRMATION = 17,
        _ALIAS = 18,
        _AND = 19,
        _ARG = 20,
        _ASIN = 21,
        _ASSUMPTIONS = 22,
        _ATAN = 23,
        _AVE = 24,
        _AVENZ = 25,

        _CEIL = 26,
        _CHOICES = 27,
        _CIGNORE = 28,
        _CITATION = 29,
        _CLASS = 30,
        _CODE = 31,
        _COMMENT = 32,
        _CONST = 33,
        _COS = 34,
        _COSH = 35,
        _CREATED = 36,
        _CURVE = 37,
        _CVAR = 38,

        _DATA = 39,
        _DEBUGNW = 40,
        _DEFINITION = 41,
        _DEFAULTS = 42,
        _D2R = 43,
        _DOMAINSRC = 44,

        _EXP = 45,
        _EXPLANATION = 46,

        _FARG = 47,
        _FLOOR = 48,
        _FORCED = 49,

        _GOAL = 50,
        _GROUP = 51,

        _HEADER = 52,

        _IF = 53,
        _IGNORE = 54,

        _LINK = 55,
        _LN = 56,
        _LOG = 57,

        _MAX = 58,
        _MIN = 59,
        _MOD = 60,
        _MODIFIED = 61,

        _NAME = 62,
        _NEGATION = 63,
        _NOT = 64,
        _NOTE = 65,
        _NULL = 66,

        _OBJECT = 67,
        _OR = 68,

        _PAIR = 69,
        _POW = 70,

        _R2D = 71,
        _REQUIRE = 72,

        _SIN = 73,
        _SINH = 74,
        _SLOT = 75,
        _SOR = 76,
        _SQRT = 77,
        _SWITCH = 78,

        _TAN = 79,
        _TANH = 80,
        _TXT = 81,

        _UNION = 82,

        _VAR = 83,

        _WEIGHT = 84,

        _MULT2 = 85,
        _XOR = 86,
        _ZFILLER1 = 87,
        _ZFILLER2 = 88,
        _ZFILLER3 = 89,
        /// <summary>
        /// _LAST is the highest value; the three filler members hold 87 to 89 just below it.
        /// </summary>
        _LAST = 90,

        #endregion BADA
    }

    #endregion Token Defs

    #region Boss Node Code

    /// <summary>
    /// Node codes.
    /// </summary>
    public enum NW_NodeCodes
    {
        /// <summary>
        /// These negative codes run from -1015 to -1001 but are not contiguous: nothing sits
        /// between -1009 and -1002.
        /// </summary>
        __CALC = -1015,
        __COMPARE = -1014,
        __CONSTANT = -1013,
        __VAR = -1012,
        __BOSS = -1011,
        __ARG = -1010,
        __PROXY = -1009,
        __PROJ = -1002,
        __NODE = -1001,

        #region Nodes

        /// <summary>
        /// -1 separates the negative codes from the positive blocks below.
        /// </summary>
        __BOGUS = -1,

        #region Passive Node Codes (pseudo)

        /// <summary>
        /// Positive codes come in blocks of one thousand, consecutive within each block. Integer
        /// division by 1000 gives a code's block, for example 7024 / 1000 = 7 for __ROUND.
        /// </summary>
        __GROUP = 1000,
        __GOAL = 1001,
        __NOTE = 1002,
        __CVAR = 1003,
        __SVAR = 1004,

        __FCURVE = 2000,
        __GOALH = 2001,
        __GROUPH = 2002,
        __SWITCH = 2003,
        __VARH = 2004,

        __CARG = 3000,
        __FARG = 3001,
        __COORPAIR = 3002,

        __AND = 4000,
        __NOT = 4001,
        __NULL = 4002,
        __OR = 4003,
        __SOR = 4004,
        __XOR = 4005,
        __UNION = 4006,

        __LT = 5000,
        __LE = 5001,
        __EQUALS = 5002,
        __GE = 5003,
        __GT = 5004,
        __NOTEQUALS = 5005,

        __ADD = 6000,
        __DIV = 6001,
        __EQUATION = 6002,
        __IF = 6003,
        __MULT = 6004,
        __SUB = 6005,
        __NULLCALC = 6006,
        __FUNC = 6007,

        __ABS = 7000,
        __ACOS = 7001,
        __ASIN = 7002,
        __ATAN = 7003,
        __AVE = 7004,
        __AVENZ = 7005,
        __CEIL = 7006,
        __COS = 7007,
        __COSH = 7008,
        __D2R = 7009,
        __EXP = 7010,
        __FLOOR = 7011,
        __LN = 7012,
        __LOG = 7013,
        __MAX = 7014,
        __MIN = 7015,
        __MOD = 7016,
        __POW = 7017,
        __R2D = 7018,
        __SIN = 7019,
        __SINH = 7020,
        __SQRT = 7021,
        __TAN = 7022,
        __TANH = 7023,
        __ROUND = 7024,

        __E = 8000,
        __ERROR = 8001,
        __FALSE = 8002,
        __K = 8003,
        __PI = 8004,
        __TRUE = 8005,
        __UNDETERMINED = 8006,

        __DOCOBJ = 9000,
        __CHOICEITEM = 9001,
        __HIEROBJ = 9002,

        #endregion Passive Node Codes (pseudo)

        /// <summary>
        /// 100000 lies above every other code in this enum.
        /// </summary>
        ___x = 100000,

        #endregion Nodes
    }

    #endregion Boss Node Code

    #region Flags

    /// <summary>
    /// License flags.
    /// </summary>
    public enum NW_LicenseFlags
    {
        /// <summary>
        /// Each member from nwlic_read to nwlic_legacywrite is a single bit, so they can be
        /// combined with |; for example, nwlic_read | nwlic_write is 0x11, or 17. The enum has no
        /// [Flags] attribute, so ToString on such a combination prints the number.
        /// </summary>
        nwlic_read = 0x00000001,
        nwlic_database = 0x00000002,
        nwlic_editdocs = 0x00000004,
        nwlic_edit = 0x00000008,
        nwlic_write = 0x00000010,
        nwlic_createboss = 0x00000020,
        nwlic_createproject = 0x00000040,
        nwlic_legacywrite = 0x00000080,
        /// <summary>
        /// 0xFFFF sets the low sixteen bits: the eight named flags, 0x01 to 0x80, plus eight bits
        /// with no member.
        /// </summary>
        nwlic_all = 0x0000FFFF,
    }

    #endregion Flags

    #region Tag def stuff

    public enum NW_ChildTypes
    {
        /// <summary>
        /// child_type_default is 0, the default value.
        /// </summary>
        child_type_default,
        child_type_boolean_only,
        child_type_coordinate_pair,
    }

    #endregion Tag def stuff

    #region Status Stuff

    /// <summary>
    /// Usage type for TNwDoc.
    /// </summary>
    public enum TNwDocUseType
    {
        /// <summary>
        /// Implicit values 0 to 18, in declared order.
        /// </summary>
        duViewer,
        duEditor,
        duTempGroup,
        duBatchCreate,
        duBatchIgnorePersist,
        duBatchIgnoreCond,
        duBatchPrint,
        duBatchRename,
        duDatabaseSetup,
        duDatabaseSelector,
        duDatalist,
        duGoallist,
        duDbMonitor,
        duOverview,
        duFind,
        duModal,
        duDocList,
        duOther,
        duRuntimeEditor
    }

    /// <summary>
    /// Change type.
    /// </summary>
    public enum NW_ChangeType
    {
        /// <summary>
        /// Implicit values 0 to 7, in declared order.
        /// </summary>
        changed_data,
        changed_dblink,
        changed_runtime,
        changed_struct,
        changed_name,
        changed_docs,
        changed_delete,
        changed_create
    }

    /// <summary>
    /// Change listener interface.
    /// </summary>
    public interface INetWeaverChangeListener
    {
        /// <summary>
        /// Implementers receive no arguments, so the method itself has to find out what changed.
        /// </summary>
        void UpdateChanges();
    }

    /// <summary>
    /// Any method or lambda taking one double and returning nothing fits.
    /// </summary>
    public delegate void NW_ProgressCallback(double ratio);

    public delegate void NW_BusyCallback();

    /// <summary>
    /// Submit Type.
    /// </summary>
    public enum NW_SubmitType
    {
        submit_NotFound,
        submit_Cancel,
        submit_Apply,
        submit_OK,
        submit_Clear,
        submit_Skip,
        submit_Ignore,
        submit_Login
    }

    #endregion Status Stuff

    #region Op DB Stuff

    public delegate void NW_DebugMessageCallback(string msg);

    /// <summary>
    /// Argument comparison operators.
    /// </summary>
    public enum NW_ArgumentOperators
    {
        /// <summary>
        /// LT to NE are pinned at 0 to 5. The rest continue implicitly: IS_IN 6, CONTAINS 7,
        /// IS_LIKE 8, SOUNDS_LIKE 9, REGEX 10 and _NULL_ 11.
        /// </summary>
        LT = 0,
        LE = 1,
        EQ = 2,
        GE = 3,
        GT = 4,
        NE = 5,
        IS_IN,
        CONTAINS,
        IS_LIKE,
        SOUNDS_LIKE,
        REGEX,
        _NULL_
    }

    #endregion Op DB Stuff

    #region more status stuff

    /// <summary>
    /// Knowledge base GUID match types.
    /// </summary>
    public enum NW_KbGuidMatchType
    {
        /// <summary>
        /// kbgm_None is 0, the default value.
        /// </summary>
        kbgm_None,
        kbgm_Match,
        kbgm_Partial
    }

    #endregion more status stuff

    #region CodeItem types

    public enum TNwRuntimeDataSortMethod
    {
        smMostInfluential,
        smAsCollected
    }

    public interface INetWeaverObjectContainer
    {
        /// <summary>
        /// The interface's only member; implementers return a DDocumentObject.
        /// </summary>
        DDocumentObject NWActionTarget();
    }

    #endregion CodeItem types

    #region Various edit signals

    /// <summary>
    /// Database link value item types.
    /// </summary>
    public enum TDbLinkInfoValueItemType
    {
        /// <summary>
        /// vtBogus is 0, so an unset value reads as vtBogus.
        /// </summary>
        vtBogus,
        vtGroup,
        vtCalc,
        vtGoal,
        vtGlobalString,
        vtGlobalFloat,
        vtString,
        vtFloat,
        vtInt,
        vtBool,
        vtDateTime
    }

    #endregion Various edit signals

    #region JSON Output Options

    /// <summary>
    /// Options for JSON file output.
    /// </summary>
    public enum NW_JsonOutputOptions
    {
        /// <summary>
        /// Values run 0 to 10 and are not bit flags, so combining them with | is ambiguous:
        /// joIncludeID (1) | joIncludeName (2) gives 3, which is joIncludeHint.
        /// </summary>
        joPrettyOutput,
        joIncludeID,
        joIncludeName,
        joIncludeHint,
        joIncludeTopicType,
        joIncludeData,
        joIncludeNulls,
        joIncludeConstants,
        joIncludeCalcs,
        joIncludeGoals,
        joIncludeGroups
    }

    #endregion JSON Output Options

    #region Runtime Directives

    public enum TNwPropertiesPageViewType
    {
        /// <summary>
        /// Implicit values 0 to 6, in declared order.
        /// </summary>
        pvInfo,
        pvAntes,
        pvDeps,
        pvInflu,
        pvContrib,
        pvDoc,
        pvProperties
    }

    /// <summary>
    /// Runtime item status.
    /// </summary>
    public enum TNwRuntimeItemStatusType
    {
        /// <summary>
        /// Values 1 to 7 are consecutive, and stSelected jumps to 100. The default, 0, matches no
        /// named member.
        /// </summary>
        stMessage = 1,
        stSummary = 2,
        stReport = 3,
        stNoData = 4,
        stHasData = 5,
        stIgnoredData = 6,
        stSkippedData = 7,
        stSelected = 100
    }

    /// <summary>
    /// Runtime hint text types.
    /// </summary>
    public enum TNwRuntimeHintTextType
    {
        /// <summary>
        /// htNone is 0 and htLast is 8; the seven hint types lie between them, from 1 to 7.
        /// </summary>
        htNone,
        htDataSectionDescription,
        htMessageItemDescription,
        htMessagesSectionDescription,
        htReportItemDescription,
        htReportSectionDescription,
        htSummaryItemDescription,
        htSummarySectionDescription,
        htLast
    }

    #endregion Runtime Directives

    #region Phone Home stuff

    public enum TNwRuntimePhoneHomeAction
    {
        /// <summary>
        /// phNever is 0, the default value.
        /// </summary>
        phNever,
        phAskPermission,
        phAlways
    }

    #endregion Phone Home stuff
}
