/*
 * Adds an Outlook explorer ribbon tab with a search combo box and buttons, plus a form region
 * hosted by the forms manager, and routes ribbon actions either to an IPC object or to the form
 * shown in the current explorer. Every ribbon search saves its query to registry history and then
 * rebuilds the combo's dropdown from that history. The dropdown is also rebuilt when a search
 * event arrives whose source is the web API. The constructor has to run InitializeComponent before
 * it sets the placeholder and fills the history, because both steps use the combo box. Each
 * handler logs its exceptions instead of rethrowing them.
 */
using AddinExpress.MSO;
using AddinExpress.OL;
using Belmetra;
using galvetia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Belmetra
{
	[ProgId("Belmetra.AddinModule")]
	[Guid("1946EFD8-19F2-48DD-BC19-C071C2CB5264")]
	[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
	public class AddinModule : ADXAddinModule
	{
		private ADXRibbonButton adxHelpButton;
		private ADXRibbonButton adxRibbonButtonConversation;
		private ADXRibbonButton adxRibbonButtonBelmetra;
		private ADXRibbonButton adxRibbonButtonOptions;
		private ADXRibbonButton adxRibbonButtonTopic;
		private ADXRibbonGroup adxRibbonGroup1;
		private ADXRibbonGroup adxRibbonGroup3;
		private ADXRibbonSeparator adxRibbonSeparator1;
		private ADXRibbonComboBox cbSearchRibbon;
		private ADXRibbonTab adxRibbonTab1;
		private ADXOlFormsCollectionItem adxOlFormsCollectionItem1;
		private ADXOlFormsManager adxOlFormsManager1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ImageList imageList8;
		private System.Windows.Forms.ImageList imageList9_16_png;
		private System.Windows.Forms.ImageList imageList9_32;
		private System.Windows.Forms.ImageList imageListLc10_toolbar2003;

		/// <summary>
		/// Placeholder shown in the empty combo box. Although it is readonly, the constructor can
		/// still reassign it, which is where the German variant is chosen.
		/// </summary>
		readonly string DEFAULT_TEXT = "Search Everything...";

		BelmetraIpc belmetraIpc = new BelmetraIpc();

		public AddinModule()
		{
			try
			{
				System.Windows.Forms.Application.EnableVisualStyles();
				InitializeComponent();

				string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
				// On a German UI the placeholder becomes "Suchen...". Any other language keeps the
				// English text.
				if (lang != null && "de".Equals(lang, StringComparison.CurrentCultureIgnoreCase))
				{
					DEFAULT_TEXT = "Suchen...";
				}

				this.cbSearchRibbon.Text = DEFAULT_TEXT;
				PopulateHistory();

				// This subscribes to a static event. The handler only refreshes history for
				// searches from the web API, because ExecuteSearch already refreshes after ribbon
				// searches.
				BelmetraIpc.Search += BelmetraIpc_Search;
			}
			catch (Exception ex)
			{
				Log.Error("Init", ex);
			}
		}

		private void BelmetraIpc_Search(object sender, EventArgs e)
		{
			SearchEventArgs arg = e as SearchEventArgs;
			if (arg.Source == Source.WebApi)
			{
				PopulateHistory();
			}
		}


		private void PopulateHistory()
		{
			try
			{
				List<string> history = SearchHistory.GetAllQueriesFromRegistry();
				// The old items were created in the components container, so each one is disposed
				// before the list is cleared. The list is then rebuilt in the order returned from
				// the registry.
				foreach (ADXRibbonItem old in cbSearchRibbon.Items)
				{
					old.Dispose();
				}
				cbSearchRibbon.Items.Clear();
				foreach (string s in history)
				{
					ADXRibbonItem item = new ADXRibbonItem(components);
					item.Caption = s;
					// Each rebuild assigns every item a new Id made from a GUID in "N" format (32
					// hex digits, no dashes), so no Ids are reused.
					item.Id = "adxRibbonItem_" + Guid.NewGuid().ToString("N");
					item.ImageTransparentColor = Color.Transparent;
					cbSearchRibbon.Items.Add(item);
				}
			}
			catch (Exception ex)
			{
				Log.Error("PopulateHistory", ex);
			}
		}

		/// <summary>
		/// Required by Designer
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
			this.imageListLc10_toolbar2003 = new System.Windows.Forms.ImageList(this.components);
			this.imageList8 = new System.Windows.Forms.ImageList(this.components);
			this.imageList9_16_png = new System.Windows.Forms.ImageList(this.components);
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.imageList9_32 = new System.Windows.Forms.ImageList(this.components);
			this.adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(this.components);
			this.adxOlFormsCollectionItem1 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
			this.adxRibbonTab1 = new AddinExpress.MSO.ADXRibbonTab(this.components);
			this.adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
			this.adxRibbonButtonBelmetra = new AddinExpress.MSO.ADXRibbonButton(this.components);
			this.adxRibbonSeparator1 = new AddinExpress.MSO.ADXRibbonSeparator(this.components);
			this.cbSearchRibbon = new AddinExpress.MSO.ADXRibbonComboBox(this.components);
			this.adxRibbonButtonConversation = new AddinExpress.MSO.ADXRibbonButton(this.components);
			this.adxRibbonButtonTopic = new AddinExpress.MSO.ADXRibbonButton(this.components);
			this.adxRibbonGroup3 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
			this.adxRibbonButtonOptions = new AddinExpress.MSO.ADXRibbonButton(this.components);
			this.adxHelpButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
			// 
			// imageListLc10_toolbar2003
			// 
			this.imageListLc10_toolbar2003.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListLc10_toolbar2003.ImageStream")));
			this.imageListLc10_toolbar2003.TransparentColor = System.Drawing.Color.Transparent;
			this.imageListLc10_toolbar2003.Images.SetKeyName(0, "belmetra9_icon_belmetra16+back.png");
			this.imageListLc10_toolbar2003.Images.SetKeyName(1, "belmetra9_icon_more16+back.png");
			this.imageListLc10_toolbar2003.Images.SetKeyName(2, "belmetra9_icon_options16+back.png");
			this.imageListLc10_toolbar2003.Images.SetKeyName(3, "belmetra9_icon_person16+back.png");
			// 
			// imageList8
			// 
			this.imageList8.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList8.ImageStream")));
			this.imageList8.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList8.Images.SetKeyName(0, "icon_back.ico");
			this.imageList8.Images.SetKeyName(1, "icon_conversation.ico");
			this.imageList8.Images.SetKeyName(2, "icon_database.ico");
			this.imageList8.Images.SetKeyName(3, "icon_hide.ico");
			this.imageList8.Images.SetKeyName(4, "icon_index.ico");
			this.imageList8.Images.SetKeyName(5, "icon_index_orange.ico");
			this.imageList8.Images.SetKeyName(6, "icon_belmetra.ico");
			this.imageList8.Images.SetKeyName(7, "icon_month.ico");
			this.imageList8.Images.SetKeyName(8, "icon_more.ico");
			this.imageList8.Images.SetKeyName(9, "icon_options.ico");
			this.imageList8.Images.SetKeyName(10, "icon_overview.ico");
			this.imageList8.Images.SetKeyName(11, "icon_show.ico");
			this.imageList8.Images.SetKeyName(12, "icon_summary.ico");
			this.imageList8.Images.SetKeyName(13, "icon_vor.ico");
			this.imageList8.Images.SetKeyName(14, "icon_week.ico");
			this.imageList8.Images.SetKeyName(15, "icon_year.ico");
			// 
			// imageList9_16_png
			// 
			this.imageList9_16_png.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList9_16_png.ImageStream")));
			this.imageList9_16_png.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList9_16_png.Images.SetKeyName(0, "belmetra.ico");
			this.imageList9_16_png.Images.SetKeyName(1, "belmetra9_icon_analytics.ico");
			this.imageList9_16_png.Images.SetKeyName(2, "belmetra9_icon_analytics16.ico");
			this.imageList9_16_png.Images.SetKeyName(3, "belmetra9_icon_back.ico");
			this.imageList9_16_png.Images.SetKeyName(4, "belmetra9_icon_back16.ico");
			this.imageList9_16_png.Images.SetKeyName(5, "belmetra9_icon_calendar.ico");
			this.imageList9_16_png.Images.SetKeyName(6, "belmetra9_icon_calendar16.ico");
			this.imageList9_16_png.Images.SetKeyName(7, "belmetra9_icon_contact-1.ico");
			this.imageList9_16_png.Images.SetKeyName(8, "belmetra9_icon_contact-2.ico");
			this.imageList9_16_png.Images.SetKeyName(9, "belmetra9_icon_contact16-1.ico");
			this.imageList9_16_png.Images.SetKeyName(10, "belmetra9_icon_contact16-2.ico");
			this.imageList9_16_png.Images.SetKeyName(11, "belmetra9_icon_database.ico");
			this.imageList9_16_png.Images.SetKeyName(12, "belmetra9_icon_database16.ico");
			this.imageList9_16_png.Images.SetKeyName(13, "belmetra9_icon_day.ico");
			this.imageList9_16_png.Images.SetKeyName(14, "belmetra9_icon_day16.ico");
			this.imageList9_16_png.Images.SetKeyName(15, "belmetra9_icon_hide.ico");
			this.imageList9_16_png.Images.SetKeyName(16, "belmetra9_icon_hide16.ico");
			this.imageList9_16_png.Images.SetKeyName(17, "belmetra9_icon_hilfe.ico");
			this.imageList9_16_png.Images.SetKeyName(18, "belmetra9_icon_hilfe16.ico");
			this.imageList9_16_png.Images.SetKeyName(19, "belmetra9_icon_index_blue.ico");
			this.imageList9_16_png.Images.SetKeyName(20, "belmetra9_icon_index_blue16.ico");
			this.imageList9_16_png.Images.SetKeyName(21, "belmetra9_icon_index_green.ico");
			this.imageList9_16_png.Images.SetKeyName(22, "belmetra9_icon_index_green16.ico");
			this.imageList9_16_png.Images.SetKeyName(23, "belmetra9_icon_index_orange.ico");
			this.imageList9_16_png.Images.SetKeyName(24, "belmetra9_icon_index_orange16.ico");
			this.imageList9_16_png.Images.SetKeyName(25, "belmetra9_icon_belmetra_black.ico");
			this.imageList9_16_png.Images.SetKeyName(26, "belmetra9_icon_belmetra_black16.ico");
			this.imageList9_16_png.Images.SetKeyName(27, "belmetra9_icon_belmetra_green.ico");
			this.imageList9_16_png.Images.SetKeyName(28, "belmetra9_icon_belmetra_green16.ico");
			this.imageList9_16_png.Images.SetKeyName(29, "belmetra9_icon_month.ico");
			this.imageList9_16_png.Images.SetKeyName(30, "belmetra9_icon_month16.ico");
			this.imageList9_16_png.Images.SetKeyName(31, "belmetra9_icon_more.ico");
			this.imageList9_16_png.Images.SetKeyName(32, "belmetra9_icon_more16.ico");
			this.imageList9_16_png.Images.SetKeyName(33, "belmetra9_icon_note-1.ico");
			this.imageList9_16_png.Images.SetKeyName(34, "belmetra9_icon_note-2.ico");
			this.imageList9_16_png.Images.SetKeyName(35, "belmetra9_icon_note16-1.ico");
			this.imageList9_16_png.Images.SetKeyName(36, "belmetra9_icon_note16-2.ico");
			this.imageList9_16_png.Images.SetKeyName(37, "belmetra9_icon_options.ico");
			this.imageList9_16_png.Images.SetKeyName(38, "belmetra9_icon_options16.ico");
			this.imageList9_16_png.Images.SetKeyName(39, "belmetra9_icon_overview.ico");
			this.imageList9_16_png.Images.SetKeyName(40, "belmetra9_icon_overview16.ico");
			this.imageList9_16_png.Images.SetKeyName(41, "belmetra9_icon_pause.ico");
			this.imageList9_16_png.Images.SetKeyName(42, "belmetra9_icon_pause16.ico");
			this.imageList9_16_png.Images.SetKeyName(43, "belmetra9_icon_person.ico");
			this.imageList9_16_png.Images.SetKeyName(44, "belmetra9_icon_person16.ico");
			this.imageList9_16_png.Images.SetKeyName(45, "belmetra9_icon_play.ico");
			this.imageList9_16_png.Images.SetKeyName(46, "belmetra9_icon_play16.ico");
			this.imageList9_16_png.Images.SetKeyName(47, "belmetra9_icon_show.ico");
			this.imageList9_16_png.Images.SetKeyName(48, "belmetra9_icon_show16.ico");
			this.imageList9_16_png.Images.SetKeyName(49, "belmetra9_icon_stop.ico");
			this.imageList9_16_png.Images.SetKeyName(50, "belmetra9_icon_stop16.ico");
			this.imageList9_16_png.Images.SetKeyName(51, "belmetra9_icon_summary.ico");
			this.imageList9_16_png.Images.SetKeyName(52, "belmetra9_icon_summary16.ico");
			this.imageList9_16_png.Images.SetKeyName(53, "belmetra9_icon_task.ico");
			this.imageList9_16_png.Images.SetKeyName(54, "belmetra9_icon_task16.ico");
			this.imageList9_16_png.Images.SetKeyName(55, "belmetra9_icon_vor.ico");
			this.imageList9_16_png.Images.SetKeyName(56, "belmetra9_icon_vor16.ico");
			this.imageList9_16_png.Images.SetKeyName(57, "belmetra9_icon_week.ico");
			this.imageList9_16_png.Images.SetKeyName(58, "belmetra9_icon_week16.ico");
			this.imageList9_16_png.Images.SetKeyName(59, "Belmetra_Logo_Icon02b.png");
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "belmetra2010_15 ico-overview.ico");
			this.imageList1.Images.SetKeyName(1, "belmetra2010_14 ico-datenbank.ico");
			this.imageList1.Images.SetKeyName(2, "belmetra2010_13 ico-vor.ico");
			this.imageList1.Images.SetKeyName(3, "belmetra2010_12 ico-zurück.ico");
			this.imageList1.Images.SetKeyName(4, "belmetra2010_11 ico-show.ico");
			this.imageList1.Images.SetKeyName(5, "belmetra2010_10 ico-hide.ico");
			this.imageList1.Images.SetKeyName(6, "belmetra2010_09 ico-monat.ico");
			this.imageList1.Images.SetKeyName(7, "belmetra2010_08 ico-woche.ico");
			this.imageList1.Images.SetKeyName(8, "belmetra2010_07 ico-tag.ico");
			this.imageList1.Images.SetKeyName(9, "belmetra2010_06 ico-summary.ico");
			this.imageList1.Images.SetKeyName(10, "belmetra2010_05 ico-options.ico");
			this.imageList1.Images.SetKeyName(11, "belmetra2010_04 ico-indexer.ico");
			this.imageList1.Images.SetKeyName(12, "belmetra2010_03 ico-more.ico");
			this.imageList1.Images.SetKeyName(13, "belmetra2010_02 ico-conversation.ico");
			this.imageList1.Images.SetKeyName(14, "belmetra2010_01 ico-belmetra.ico");
			// 
			// imageList9_32
			// 
			this.imageList9_32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList9_32.ImageStream")));
			this.imageList9_32.TransparentColor = System.Drawing.Color.White;
			this.imageList9_32.Images.SetKeyName(0, "belmetra9_icon_analytics.ico");
			this.imageList9_32.Images.SetKeyName(1, "belmetra9_icon_overview16.ico");
			this.imageList9_32.Images.SetKeyName(2, "xbelmetra9_icon_analytics.ico");
			this.imageList9_32.Images.SetKeyName(3, "belmetra.ico");
			this.imageList9_32.Images.SetKeyName(4, "belmetra9_icon_options.ico");
			this.imageList9_32.Images.SetKeyName(5, "belmetra9_icon_hilfe.ico");
			this.imageList9_32.Images.SetKeyName(6, "belmetra-logo-small-square.png");
			this.imageList9_32.Images.SetKeyName(7, "belmetra-logo-small-square.png");
			// 
			// adxOlFormsManager1
			// 
			this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem1);
			this.adxOlFormsManager1.SetOwner(this);
			// 
			// adxOlFormsCollectionItem1
			// 
			this.adxOlFormsCollectionItem1.Cached = AddinExpress.OL.ADXOlCachingStrategy.None;
			this.adxOlFormsCollectionItem1.ExplorerItemTypes = ((AddinExpress.OL.ADXOlExplorerItemTypes)(AddinExpress.OL.ADXOlExplorerItemTypes.olMailItem | AddinExpress.OL.ADXOlExplorerItemTypes.olAppointmentItem | AddinExpress.OL.ADXOlExplorerItemTypes.olContactItem | AddinExpress.OL.ADXOlExplorerItemTypes.olTaskItem | AddinExpress.OL.ADXOlExplorerItemTypes.olJournalItem | AddinExpress.OL.ADXOlExplorerItemTypes.olNoteItem | AddinExpress.OL.ADXOlExplorerItemTypes.olPostItem | AddinExpress.OL.ADXOlExplorerItemTypes.olDistributionListItem));
			this.adxOlFormsCollectionItem1.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.FolderView;
			this.adxOlFormsCollectionItem1.FormClassName = "Belmetra.ADXOlForm1";
			this.adxOlFormsCollectionItem1.IsHiddenStateAllowed = false;
			this.adxOlFormsCollectionItem1.IsMinimizedStateAllowed = false;
			this.adxOlFormsCollectionItem1.RegionBorder = AddinExpress.OL.ADXRegionBorderStyle.None;
			this.adxOlFormsCollectionItem1.Splitter = AddinExpress.OL.ADXOlSplitterBehavior.Std;
			// 
			// adxRibbonTab1
			// 
			this.adxRibbonTab1.Caption = "Belmetra";
			this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup1);
			this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup3);
			this.adxRibbonTab1.Id = "adxRibbonTab_d0edaf8779174889ac9af5c638451f46";
			this.adxRibbonTab1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonTab1.Shared = true;
			// 
			// adxRibbonGroup1
			// 
			this.adxRibbonGroup1.Caption = "Search";
			this.adxRibbonGroup1.Controls.Add(this.adxRibbonButtonBelmetra);
			this.adxRibbonGroup1.Controls.Add(this.adxRibbonSeparator1);
			this.adxRibbonGroup1.Controls.Add(this.cbSearchRibbon);
			this.adxRibbonGroup1.Controls.Add(this.adxRibbonButtonConversation);
			this.adxRibbonGroup1.Controls.Add(this.adxRibbonButtonTopic);
			this.adxRibbonGroup1.Id = "adxRibbonGroup_01c1eac1015949008b923682bbb19e72";
			this.adxRibbonGroup1.Image = 28;
			this.adxRibbonGroup1.ImageList = this.imageList9_16_png;
			this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonGroup1.Shared = true;
			// 
			// adxRibbonButtonBelmetra
			// 
			this.adxRibbonButtonBelmetra.Caption = "Belmetra";
			this.adxRibbonButtonBelmetra.Id = "adxRibbonButton_afa1170f3bbd4b818bdb7eede5622353";
			this.adxRibbonButtonBelmetra.Image = 7;
			this.adxRibbonButtonBelmetra.ImageList = this.imageList9_32;
			this.adxRibbonButtonBelmetra.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonButtonBelmetra.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonButtonBelmetra.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
			this.adxRibbonButtonBelmetra.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonBelmetra_OnClick);
			// 
			// adxRibbonSeparator1
			// 
			this.adxRibbonSeparator1.Id = "adxRibbonSeparator_79304f667f6d4fb69fa3fb6fe1c361e8";
			this.adxRibbonSeparator1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			// 
			// cbSearchRibbon
			// 
			this.cbSearchRibbon.Caption = "Search";
			this.cbSearchRibbon.Id = "adxRibbonComboBox_63d40c2f7548428f81cc4901e1744af7";
			this.cbSearchRibbon.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.cbSearchRibbon.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.cbSearchRibbon.ShowCaption = false;
			this.cbSearchRibbon.SizeString = "a very regular search and more";
			this.cbSearchRibbon.SuperTip = "Search";
			this.cbSearchRibbon.Text = "Search...";
			this.cbSearchRibbon.OnChange += new AddinExpress.MSO.ADXRibbonOnActionChange_EventHandler(this.cbSearchRibbon_OnChange);
			// 
			// adxRibbonButtonConversation
			// 
			this.adxRibbonButtonConversation.Caption = "Conversation";
			this.adxRibbonButtonConversation.Id = "adxRibbonButton_913fb3389e6c4f539c37913fa861adba";
			this.adxRibbonButtonConversation.Image = 44;
			this.adxRibbonButtonConversation.ImageList = this.imageList9_16_png;
			this.adxRibbonButtonConversation.ImageTransparentColor = System.Drawing.Color.White;
			this.adxRibbonButtonConversation.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonButtonConversation.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonConversation_OnClick);
			// 
			// adxRibbonButtonTopic
			// 
			this.adxRibbonButtonTopic.Caption = "Topic";
			this.adxRibbonButtonTopic.Id = "adxRibbonButton_260c28d62b984584bbbfcb415eb26c1a";
			this.adxRibbonButtonTopic.Image = 32;
			this.adxRibbonButtonTopic.ImageList = this.imageList9_16_png;
			this.adxRibbonButtonTopic.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonButtonTopic.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonButtonTopic.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonTopic_OnClick);
			// 
			// adxRibbonGroup3
			// 
			this.adxRibbonGroup3.Caption = "Options";
			this.adxRibbonGroup3.Controls.Add(this.adxRibbonButtonOptions);
			this.adxRibbonGroup3.Controls.Add(this.adxHelpButton);
			this.adxRibbonGroup3.Id = "adxRibbonGroup_7d954712ca6f426d8030f42d7c2afb59";
			this.adxRibbonGroup3.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonGroup3.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			// 
			// adxRibbonButtonOptions
			// 
			this.adxRibbonButtonOptions.Caption = "Options";
			this.adxRibbonButtonOptions.Id = "adxRibbonButton_c876ee43a9b3436eb7b46bdadfdeee30";
			this.adxRibbonButtonOptions.Image = 4;
			this.adxRibbonButtonOptions.ImageList = this.imageList9_32;
			this.adxRibbonButtonOptions.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonButtonOptions.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonButtonOptions.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
			this.adxRibbonButtonOptions.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonOptions_OnClick);
			// 
			// adxHelpButton
			// 
			this.adxHelpButton.Caption = "Help";
			this.adxHelpButton.Id = "adxRibbonMenu_118f639345ba4cc6a2303e25cb709d4c";
			this.adxHelpButton.Image = 5;
			this.adxHelpButton.ImageList = this.imageList9_32;
			this.adxHelpButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxHelpButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxHelpButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
			this.adxHelpButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxHelpButton_OnClick);
			// 
			// AddinModule
			// 
			this.AddinName = "Belmetra";
			this.Description = "Belmetra";
			this.DisplayAlerts = false;
			this.HandleShortcuts = true;
			this.RegisterForAllUsers = true;
			this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;

		}

		#region ADD-IN EXPRESS MODULE

		/// <summary>
		/// Creates the container lazily if the designer code has not yet created it.
		/// </summary>
		public override IContainer GetContainer()
		{
			if (components == null)
				components = new System.ComponentModel.Container();
			return components;
		}

		/// <summary>
		/// Runs during COM registration and unregistration, and hands the work to the library's own
		/// ADXRegister and ADXUnregister.
		/// </summary>
		[ComRegisterFunction()]
		public static void AddinRegister(Type t)
		{
			ADXAddinModule.ADXRegister(t);
		}

		[ComUnregisterFunction()]
		public static void AddinUnregister(Type t)
		{
			ADXAddinModule.ADXUnregister(t);
		}

		public override void UninstallControls()
		{
			base.UninstallControls();
		}
		#endregion

		private void adxKeyboardShortcut1_Action(object sender)
		{

		}

		private void adxKeyboardShortcut1_Action_2(object sender)
		{

		}

		private void adxKeyboardShortcutCorrespondence_Action(object sender)
		{

		}

		private void adxKeyboardShortcut2_Action(object sender)
		{

		}

		private void adxRibbonButtonBelmetra_OnClick(object sender, IRibbonControl control, bool pressed)
		{
			ExecuteSearch();
		}

		private void cbSearchRibbon_OnChange(object sender, IRibbonControl Control, string text)
		{
			ExecuteSearch();
		}

		private void ExecuteSearch()
		{
			try
			{
				// If the combo still shows the placeholder, the query is empty. For example, on a
				// German UI the text "Suchen..." yields "", and that empty string is both saved
				// and sent.
				string query = this.cbSearchRibbon.Text == DEFAULT_TEXT ? "" : this.cbSearchRibbon.Text;
				SearchHistory.SaveSearchQueryToRegistry(query);
				belmetraIpc.ExecuteSearch(Source.Ribbon, query);
				// Refreshing here makes the dropdown list the query that was just saved.
				PopulateHistory();
			}
			catch (Exception ex)
			{
				Log.Error("adxRibbonButtonBelmetra_OnClick", ex);
			}
		}

		private void adxRibbonButtonConversation_OnClick(object sender, IRibbonControl control, bool pressed)
		{
			try
			{
				// The form belongs to the active explorer. If there is no form, or it is of
				// another type, the click does nothing.
				ADXOlForm form = this.adxOlFormsCollectionItem1.GetCurrentForm();

				if (form != null && form is ADXOlForm1)
				{
					((ADXOlForm1)form).ExecuteSearchConversation(Source.Ribbon);
				}
			}
			catch (Exception ex)
			{
				Log.Error("adxRibbonButtonConversation_OnClick", ex);
			}
		}

		private void adxRibbonButtonTopic_OnClick(object sender, IRibbonControl control, bool pressed)
		{
			try
			{
				ADXOlForm form = this.adxOlFormsCollectionItem1.GetCurrentForm();

				if (form != null && form is ADXOlForm1)
				{
					((ADXOlForm1)form).ExecuteSearchTopic(Source.Ribbon);
				}
			}
			catch (Exception ex)
			{
				Log.Error("adxRibbonButtonTopic_OnClick", ex);
			}
		}

		private void adxHelpButton_OnClick(object sender, IRibbonControl control, bool pressed)
		{
			try
			{
				string url = "https://downloads.example/help/2025_help_en.pdf";
				// The help document is chosen by the same language test as the placeholder: German
				// for "de" and English for everything else.
				string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
				if (lang != null && "de".Equals(lang, StringComparison.CurrentCultureIgnoreCase))
				{
					url = "https://downloads.example/help/2025_help_de.pdf";
				}
				System.Diagnostics.Process.Start(url);
			}
			catch (Exception ex)
			{
				Log.Error("adxHelpButton_OnClick", ex);
			}
		}

		private void adxRibbonButtonOptions_OnClick(object sender, IRibbonControl control, bool pressed)
		{
			try
			{
				// The IPC object handles the settings request.
				belmetraIpc.ExecuteSettings();
			}
			catch (Exception ex)
			{
				Log.Error("adxRibbonButtonOptions_OnClick", ex);
			}
		}
	}
}
