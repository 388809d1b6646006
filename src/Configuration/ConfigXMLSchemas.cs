/*
 * Defines XDR schema strings for four kinds of configuration XML: the appliance root file, and
 * three Settings files for site setup, the hosting service and the document service. Each schema
 * first lists which children its root element allows and how often each may appear, then declares
 * every leaf as a text-only element. The setup, document-service and hosting-service schemas use
 * the same names as the JsonProperty keys of TemplateSite_GDSS, TemplateCommon_GDSS and
 * TemplateCommon_GHS. A key added to one of those models therefore needs a matching element
 * declaration and a child entry under Settings here.
 */
namespace RenneNo.Core.Configuration
{
    /// <summary>
    /// Holds the XML schemas, as string constants, that configuration files are checked against.
    /// Each schema is an XDR schema (urn:schemas-microsoft-com:xml-data), with ElementType and
    /// element declarations and the dt datatypes namespace.
    /// Element names must match the setting keys exactly, including case.
    /// </summary>
    public class ConfigXMLSchemas
    {
        /// <summary>
        /// Accepts a document whose root is config holding exactly one Appliance. Inside Appliance,
        /// description, address2 and state may be left out (minOccurs 0), and every other child is
        /// required exactly once. Content is eltOnly with no order attribute, so XDR's default
        /// sequence order applies and the children must appear in the order listed. The closed
        /// model on Appliance rejects undeclared children. port, logowidth and logoheight must
        /// parse as the XDR number type, and ssl as boolean (0 or 1). For example, "8080" passes
        /// for port but "http" fails.
        /// </summary>
        public static readonly string ApplianceRootXMLSchema = "<Schema xmlns=\"urn:schemas-microsoft-com:xml-data\" xmlns:dt=\"urn:schemas-microsoft-com:datatypes\">" +
                     "<ElementType name=\"config\" model=\"closed\" content=\"eltOnly\">" +
                        "<element type=\"Appliance\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                     "</ElementType>" +
                     "<ElementType name=\"Appliance\" model=\"closed\" content=\"eltOnly\">" +
                        "<element type=\"description\" minOccurs=\"0\" maxOccurs=\"1\"/>" +
                        "<element type=\"port\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"hostname\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"sitename\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"ssl\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"address1\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"address2\" minOccurs=\"0\" maxOccurs=\"1\"/>" +
                        "<element type=\"city\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"state\" minOccurs=\"0\" maxOccurs=\"1\"/>" +
                        "<element type=\"country\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"zip\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"logo\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"banner\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"logowidth\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"logoheight\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"roleid\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"accesskey\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                     "</ElementType>" +
                     "<ElementType name=\"description\" model=\"open\" content=\"textOnly\"/>" +
                     "<ElementType name=\"hostname\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"sitename\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"port\" model=\"closed\" content=\"textOnly\" dt:type=\"number\"/>" +
                     "<ElementType name=\"ssl\" model=\"closed\" content=\"textOnly\" dt:type=\"boolean\"/>" +
                     "<ElementType name=\"address1\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"address2\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"city\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"state\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"country\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"zip\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"logo\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"banner\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"logowidth\" model=\"closed\" content=\"textOnly\" dt:type=\"number\"/>" +
                     "<ElementType name=\"logoheight\" model=\"closed\" content=\"textOnly\" dt:type=\"number\"/>" +
                     "<ElementType name=\"roleid\" model=\"open\" content=\"textOnly\"/>" +
                     "<ElementType name=\"accesskey\" model=\"open\" content=\"textOnly\"/>" +
                  "</Schema>";

        /// <summary>
        /// Settings for site setup. All six folder and log-path children are required exactly once
        /// and are plain text with no dt:type, so any string validates, including one still holding
        /// the {0} placeholder that TemplateSite_GDSS.fnApplySiteName fills in. Every name is lower
        /// case, so a file that spells the element temporaryWorkFolder, as the hosting-service
        /// schema does, fails against this schema.
        /// </summary>
        public static readonly string ApplianceSetupCommonXMLSchema = "<Schema xmlns=\"urn:schemas-microsoft-com:xml-data\" xmlns:dt=\"urn:schemas-microsoft-com:datatypes\">" +
                     "<ElementType name=\"Settings\" model=\"closed\" content=\"eltOnly\">" +
                        "<element type=\"logfilepath\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"temporaryworkfolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"maildatafolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"appliancefolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"corporateadminfolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"individualfolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                     "</ElementType>" +
                     "<ElementType name=\"logfilepath\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"temporaryworkfolder\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"maildatafolder\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"appliancefolder\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"corporateadminfolder\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"individualfolder\" model=\"closed\" content=\"textOnly\"/>" +
           "</Schema>";

        /// <summary>
        /// Hosting-service Settings with seven children, each required exactly once. The spelling
        /// differs from the setup schema (temporaryWorkFolder, applianceRootfolder), and names are
        /// matched exactly, so files for the two schemas are not interchangeable.
        /// update_interval_in_mins has no dt:type, unlike port in the root schema, so it is checked
        /// only as text and a value such as "ten" still validates.
        /// </summary>
        public static readonly string ApplianceSetupCommonXMLSchema_GHS = "<Schema xmlns=\"urn:schemas-microsoft-com:xml-data\" xmlns:dt=\"urn:schemas-microsoft-com:datatypes\">" +
            "<ElementType name=\"Settings\" model=\"closed\" content=\"eltOnly\">" +
               "<element type=\"logfilepath\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
               "<element type=\"temporaryWorkFolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
               "<element type=\"zippassword\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
               "<element type=\"user_logfilepath\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
               "<element type=\"inetpubfolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
               "<element type=\"applianceRootfolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
               "<element type=\"update_interval_in_mins\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
            "</ElementType>" +
            "<ElementType name=\"logfilepath\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"temporaryWorkFolder\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"catchfilefolder\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"zippassword\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"user_logfilepath\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"inetpubfolder\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"applianceRootfolder\" model=\"closed\" content=\"textOnly\"/>" +
            "<ElementType name=\"update_interval_in_mins\" model=\"closed\" content=\"textOnly\"/>" +
        "</Schema>";

        /// <summary>
        /// Document-service Settings. gwpserviceurl, secure_url and asmxForGWPSecureService may be
        /// omitted, and the other seven are required exactly once. As in the root schema, the
        /// sequence order applies, so gwpserviceurl, when present, must come before logfilepath.
        /// smtpmailtimeout has no number type and validates as any text. These ten names are the
        /// keys that TemplateCommon_GDSS maps to its properties and accepts in
        /// fnGetValueUsingKeyName.
        /// </summary>
        public static readonly string ApplianceSetupCommonXMLSchema_GDSS = "<Schema xmlns=\"urn:schemas-microsoft-com:xml-data\" xmlns:dt=\"urn:schemas-microsoft-com:datatypes\">" +
                     "<ElementType name=\"Settings\" model=\"closed\" content=\"eltOnly\">" +
                        "<element type=\"gwpserviceurl\" minOccurs=\"0\" maxOccurs=\"1\"/>" +
                        "<element type=\"logfilepath\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"secureddocumentfolder\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"secure_url\" minOccurs=\"0\" maxOccurs=\"1\"/>" +
                        "<element type=\"asmxForGWPSecureService\" minOccurs=\"0\" maxOccurs=\"1\"/>" +
                        "<element type=\"support_url\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"EmailAddressForExceptions\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"notification_sender_email\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"default_sponsor_message\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                        "<element type=\"smtpmailtimeout\" minOccurs=\"1\" maxOccurs=\"1\"/>" +
                     "</ElementType>" +
                     "<ElementType name=\"logfilepath\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"secureddocumentfolder\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"gwpserviceurl\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"secure_url\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"asmxForGWPSecureService\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"support_url\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"EmailAddressForExceptions\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"notification_sender_email\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"default_sponsor_message\" model=\"closed\" content=\"textOnly\"/>" +
                     "<ElementType name=\"smtpmailtimeout\" model=\"closed\" content=\"textOnly\"/>" +
           "</Schema>";
    }
}
