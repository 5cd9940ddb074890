/*
 * Holds the launcher's skin settings: static image paths, font and colour defaults, and one
 * cButtons image set per etButtons value, built once in cStaticResource. Load registers the GUI
 * element of the language's localization XML with the private XmlReader Load, which stores each
 * button's X and Y as its LocationExternalXml. Save does the reverse, replacing the GUI element of
 * an existing localization file with each button's SuitableLocation. Both build the path from the
 * application directory, the meta root language folder, the language and the file name from
 * cLocalization.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Hosting
{
	/// <summary>
	/// cUISettings の概要の説明です。
	/// </summary>
	internal class cUISettings : cSettings
	{
		// リソース
		static public string m_sWindow					= "skin\\background.jpg"					;
		static public string m_sStartButtonError		= "skin\\startbutton_error.gif"				;
		static public string m_sUpdatingImage           = "skin\\startbutton_updating.gif";
        static public string m_sDisableRepairButton = "skin\\repairbutton_disabled.gif";
		static public string m_sCurrentProgressEmpty	= "skin\\updatebar1_background.gif"			;
		static public string m_sCurrentProgressFull		= "skin\\updatebar1_fill.gif"				;
		static public string m_sOverallProgressEmpty	= "skin\\updatebar2_background.gif"			;
		static public string m_sOverallProgressFull		= "skin\\updatebar2_fill.gif"				;
		static public string m_sStatusFont				= "Microsoft Sans Serif"					;
		static public float m_nStatusFontSize			= 6.5f										;//Font nSize
		static public bool	m_bStatusFontBold			= false										;//Font Bold
		static public bool	m_bStatusFontItalic			= false										;//Font Italic
		static public Color m_cStatusColor				= Color.White								;//Text Color
		static public string m_sETAFont					= "Microsoft Sans Serif"					;
		static public float m_nETAFontSize				= 6.5f										;
		static public bool	m_bETAFontBold				= false										;
		static public bool	m_bETAFontItalic			= false										;
		static public Color m_cETAColor					= Color.White								;
		static public string m_sPercentageFont			= "Microsoft Sans Serif"					;
		static public float m_nPercentageFontSize		= 6.5f										;
		static public bool	m_bPercentageFontBold		= false										;
		static public bool	m_bPercentageFontItalic		= false										;
		static public Color m_cPercentageColor			= Color.White								;
		static public bool m_bSynchronous				= false										;		//< 非同期で終わった（マニュアル起動又はエラー終了）
		//GUI
		private const string m_strXmlSubTitle			= "GUI"										;

		/// <summary>
		/// The values index cStaticResource's array and MAX is its length, so a new button goes
		/// before MAX and needs its own cButtons entry.
		/// </summary>
		public enum etButtons : int
		{
			CloseWindow = 0,
			MinimiszeWindow,
			Start,
			OptionCollapse,
			OptionExpanded,
			Language,
			Repair,

			MAX
		}

		static public class cStaticResource
		{
            /// <summary>
            /// Filled once in the static constructor for every value below MAX; the same instances
            /// are shared by all callers.
            /// </summary>
            static cButtons[] m_Buttons;

			static cStaticResource()
			{
                // Each cButtons gets three images in the order default, on, over.
                m_Buttons = new cButtons[(int)etButtons.MAX];
                m_Buttons[(int)etButtons.CloseWindow] = new cButtons(
                    "skin\\closewindow_default.gif",
                    "skin\\closewindow_on.gif",
                    "skin\\closewindow_over.gif");
                m_Buttons[(int)etButtons.MinimiszeWindow] = new cButtons(
                    "skin\\minimisewindow_default.gif",
                    "skin\\minimisewindow_on.gif",
                    "skin\\minimisewindow_over.gif");
                m_Buttons[(int)etButtons.OptionCollapse] = new cButtons(
                    "skin\\optionsbutton_default.gif",
                    "skin\\optionsbutton_on.gif",
                    "skin\\optionsbutton_over.gif");
                m_Buttons[(int)etButtons.OptionExpanded] = new cButtons(
                    "skin\\optionsopenbutton_default.gif",
                    "skin\\optionsopenbutton_on.gif",
                    "skin\\optionsopenbutton_over.gif");
                m_Buttons[(int)etButtons.Language] = new cButtons(
                    "skin\\languagebutton_default.gif",
                    "skin\\languagebutton_on.gif",
                    "skin\\languagebutton_over.gif");
                m_Buttons[(int)etButtons.Repair] = new cButtons(
                    "skin\\repairbutton_default.gif",
                    "skin\\repairbutton_on.gif",
                    "skin\\repairbutton_over.gif");

                m_Buttons[(int)etButtons.Start] = new cButtons(
                    "skin\\startbutton_default.gif",
                    "skin\\startbutton_on.gif",
                    "skin\\startbutton_over.gif");
			}

			/// <summary>
			/// Picks the bitmap for one event of one button; MAX or any value outside 0 to 6 throws
			/// IndexOutOfRangeException from the array.
			/// </summary>
			public static Bitmap GetButton(etButtons _bt, cButtons.etEvent _ev)
			{
                return GetButton(_bt).GetBitmap(_ev);
			}

            public static cButtons GetButton(etButtons _bt)
            {
                return m_Buttons[(int)_bt];
            }
		}

		public static void Load(string sMetaRootLanguageFolder, string sLanguage)
		{
			string sFile = cLocalization.GetLocalizationFileName(sLanguage);
			string sPath = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar
				+ sMetaRootLanguageFolder + Path.DirectorySeparatorChar + sLanguage + Path.DirectorySeparatorChar + sFile;

			// Capacity 1, since only the GUI element name is registered for cGlobals.LoadXml.
			Dictionary<string, cGlobals.sFunctor> m = new Dictionary<string, cGlobals.sFunctor>(1);
			m[m_strXmlSubTitle] = new cGlobals.sFunctor(new cGlobals.InterfaceXmlDelegate(Load));

			cGlobals.LoadXml(sPath, ref m);
		}

		public static void Save(string sMetaRootLanguageFolder, string sLanguage)
		{
			try
			{
				string sFile = cLocalization.GetLocalizationFileName(sLanguage);
				string sDir = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar
					+ sMetaRootLanguageFolder + Path.DirectorySeparatorChar + sLanguage;
				// Creating the folder does not create the file, so a new language folder still
				// ends in the skip branch below.
				if (false == Directory.Exists(sDir))
				{
					Directory.CreateDirectory(sDir);
				}
				string sFilename = sDir + Path.DirectorySeparatorChar + sFile;

				// The GUI element is written into the existing localization file; a missing file
				// is skipped.
				if (true == File.Exists(sFilename))
				{
					Save(sFilename);
				}
				else
				{
					cLog.Warning("Skipping to write " + sFilename);
				}
			}
			catch (Exception e)
			{
				// Any failure, including one from directory creation, is logged as a warning with
				// a stack trace and not rethrown.
				cLog.WarningWithStackFrame(e.Message);
			}
		}

		// パースしてデータセット
		private static void Load(System.Xml.XmlReader reader)
		{
			// GUI
			int nX = 0;
			int nY = 0;
			cSettings.SetAttributeValue(reader.GetAttribute("OptionsButtonX"), ref nX);
			cSettings.SetAttributeValue(reader.GetAttribute("OptionsButtonY"), ref nY);
            // Only the options, language, repair and start buttons are positioned here; the close,
            // minimise and expanded options buttons are not touched.
            cStaticResource.GetButton(etButtons.OptionCollapse).LocationExternalXml = new Point(nX, nY);

			// nX and nY restart at 0 for each button, so one button's coordinates never carry over
			// as the next one's starting values.
			nX = 0;
			nY = 0;
			cSettings.SetAttributeValue(reader.GetAttribute("LanguageButtonX"), ref nX);
			cSettings.SetAttributeValue(reader.GetAttribute("LanguageButtonY"), ref nY);
            cStaticResource.GetButton(etButtons.Language).LocationExternalXml = new Point(nX, nY);

			nX = 0;
			nY = 0;
			cSettings.SetAttributeValue(reader.GetAttribute("RepairButtonX"), ref nX);
			cSettings.SetAttributeValue(reader.GetAttribute("RepairButtonY"), ref nY);
            cStaticResource.GetButton(etButtons.Repair).LocationExternalXml = new Point(nX, nY);

			nX = 0;
			nY = 0;
			cSettings.SetAttributeValue(reader.GetAttribute("StartButtonX"), ref nX);
			cSettings.SetAttributeValue(reader.GetAttribute("StartButtonY"), ref nY);
            cStaticResource.GetButton(etButtons.Start).LocationExternalXml = new Point(nX, nY);
		}

		private static bool Save(string sFilename)
		{
			XmlWriterSettings settings;
			XmlDocument doc;
			try
			{
				settings = new XmlWriterSettings();
				settings.Indent = true;
				settings.NewLineOnAttributes = true;
				settings.Encoding = System.Text.Encoding.UTF8;
				
				// XmlDocumentオブジェクトを生成
				doc = new XmlDocument();
				// With no resolver, loading the document does not fetch DTDs or external entities.
				doc.XmlResolver = null;

				// xmlファイルの読込
				doc.Load(sFilename);

				// A file without a root element is left untouched and reported as false.
				if (null == doc.DocumentElement)
				{
					return false;
				}

				// Only the first GUI child of the root is removed, and the new element is appended
				// last, so the GUI section moves to the end of the root.
				XmlNode nodeGUI = doc.DocumentElement.SelectSingleNode(m_strXmlSubTitle);
				if (null != nodeGUI)
				{
					doc.DocumentElement.RemoveChild(nodeGUI);
				}

				// GUI
				XmlElement xElemGUI = doc.CreateElement(m_strXmlSubTitle);

				// Positions are written from SuitableLocation, while Load stores them into
				// LocationExternalXml.
				xElemGUI.SetAttribute("StartButtonX", cStaticResource.GetButton(etButtons.Start).SuitableLocation.X.ToString());
				xElemGUI.SetAttribute("StartButtonY", cStaticResource.GetButton(etButtons.Start).SuitableLocation.Y.ToString());
                xElemGUI.SetAttribute("OptionsButtonX", cStaticResource.GetButton(etButtons.OptionCollapse).SuitableLocation.X.ToString());
                xElemGUI.SetAttribute("OptionsButtonY", cStaticResource.GetButton(etButtons.OptionCollapse).SuitableLocation.Y.ToString());
                xElemGUI.SetAttribute("LanguageButtonX", cStaticResource.GetButton(etButtons.Language).SuitableLocation.X.ToString());
                xElemGUI.SetAttribute("LanguageButtonY", cStaticResource.GetButton(etButtons.Language).SuitableLocation.Y.ToString());
                xElemGUI.SetAttribute("RepairButtonX", cStaticResource.GetButton(etButtons.Repair).SuitableLocation.X.ToString());
                xElemGUI.SetAttribute("RepairButtonY", cStaticResource.GetButton(etButtons.Repair).SuitableLocation.Y.ToString());
				doc.DocumentElement.AppendChild(xElemGUI);

				// The document is fully loaded before the writer reopens the same file, which is
				// overwritten as indented UTF-8 with one attribute per line.
				using (XmlWriter writer = XmlWriter.Create(sFilename, settings))
				{
					doc.Save(writer);
				}
			}
			catch (Exception e)
			{
				// Load, parse and write failures all end here as a warning and a false result.
				cLog.Warning(e.ToString());
				return false;
			}
			return true;
		}
	}
}
