/*
 * Defines runtime properties: each has a fixed owner, name kind and value kind, and keeps its
 * value as one string read and written through typed views, plus a separate knowledge base topic.
 * They are made only through Create. Streams hold the string, then the topic's ID and name, and
 * loading resolves the topic again through the owner's module, so the owner must reach a module
 * before a topic property is loaded.
 */
using System.Globalization;
using System.IO;

using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    public enum TNwRuntimePropertyNameType
    {
        pnNone,
        pnTitle,
        pnDescription,
        pnAuthor,
        pnOrganization,
        pnCaption,
        pnRuntimePassword,
        pnShowDevelopmentDocs,
        pnShowPrivateDocs,
        pnIntermediatesDisplayLevel,
        pnOnOpenScript,
        pnOnCloseScript,
        pnDataSortMethod,
        pnProjectGuid,
        pnSessionDataIsRestored,
        pnPhoneHomeUrl,
        pnSessionDataEmail,
        pnSendSessionData,
        pnPhoneHomeDestination,
        pnCoreTags,
        pnContentTag,
        pnPageTemplate,
        pnTopic,
        pnRequired,
        pnHidden
    }

    public enum TNwRuntimeValueType
    {
        rvtNone,
        rvtString,
        rvtBoolean,
        rvtInteger,
        rvtTag,
        rvtGuid,
        rvtCoreTagDb,
        rvtDataSortMethod,
        rvtSessionRestore,
        rvtPhoneHomeAction,
        rvtTopic
    }

    /// <summary>
    /// Anything of a runtime module that can be made current: a boss object or one of its properties.
    /// </summary>
    public abstract class TNwRuntimeObject
    {
    }

    /// <summary>
    /// A named value of a runtime boss object; a topic property holds a knowledge base topic.
    /// </summary>
    public class TNwRuntimeProperty : TNwRuntimeObject
    {
        /// <summary>
        /// Every non-topic value lives here as text; the typed views below convert on each read.
        /// </summary>
        private string fValue;
        private DBossNode fTopic;

        private TNwRuntimeProperty(TNwRuntimeBossObject owner, TNwRuntimePropertyNameType nameType, TNwRuntimeValueType valueType)
        {
            Owner = owner;
            NameType = nameType;
            ValueType = valueType;
            fValue = "";
        }

        public static TNwRuntimeProperty Create(TNwRuntimeBossObject owner, TNwRuntimePropertyNameType nameType, TNwRuntimeValueType valueType)
        {
            return new TNwRuntimeProperty(owner, nameType, valueType);
        }

        public TNwRuntimeBossObject Owner { get; }

        public TNwRuntimePropertyNameType NameType { get; }

        public TNwRuntimeValueType ValueType { get; }

        public string AsWideString
        {
            get => fValue;
            set => fValue = value ?? "";
        }

        public bool AsBoolean
        {
            // "1" or "true" in any case reads as true, everything else as false; writing stores
            // "1" or "0".
            get => fValue == "1" || string.Equals(fValue, "true", System.StringComparison.OrdinalIgnoreCase);
            set => fValue = value ? "1" : "0";
        }

        public int AsInteger
        {
            // Parsed with invariant culture; text that is not an integer, including the empty
            // default, reads as 0.
            get => int.TryParse(fValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
            set => fValue = value.ToString(CultureInfo.InvariantCulture);
        }

        public DBossNode AsTopic
        {
            get => fTopic;
            set => fTopic = value;
        }

        public void LoadFromStream(Stream stream)
        {
            // The version mark comes first, matching the 0 that SaveToStream writes first.
            stream.ReadVersion(0, "TNwRuntimeProperty.LoadFromStream");
            fValue = stream.ReadString();
            int topicID = stream.ReadInt();
            string topicName = stream.ReadString();
            // ID -1 with an empty name is what SaveToStream writes for no topic; anything else is
            // looked up, and without a reachable module the topic stays null.
            fTopic = topicID < 0 && topicName.Length == 0 ? null : Owner.Module?.FindTopic(topicID, topicName);
        }

        public void SaveToStream(ref Stream stream)
        {
            stream.WriteInt(0);
            stream.WriteString(fValue);
            stream.WriteInt(fTopic == null ? -1 : fTopic.ID);
            stream.WriteString(fTopic == null ? "" : fTopic.GetName());
        }
    }
}
