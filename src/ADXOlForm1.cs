/*
 * Hosts a one-row search toolbar inside Outlook through Add-in Express. The toolbar has a combo
 * box holding past queries and buttons for a free-text search, a conversation search and a topic
 * search. Every search is passed to a BelmetraIpc instance. Free-text queries are first saved
 * through SearchHistory, and the combo box list is then rebuilt from that store. Topic and
 * conversation searches read the first item of the active explorer's selection, take its subject
 * or its sender and recipient addresses, turn Exchange ("EX") addresses into primary SMTP
 * addresses through the Outlook session, and release the COM objects they obtain. UI strings
 * switch to German when the current UI culture's two-letter language is "de".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.OL;
using galvetia;
using Microsoft.Office.Interop.Outlook;
using static System.StringComparison;
using Exception = System.Exception;

#pragma warning disable 1591

namespace Belmetra
{
    /// <summary>
    /// Add-in Express OL Form
    /// </summary>
    public class ADXOlForm1 : ADXOlForm
    {
        /// <summary>
        /// Instance used for every search sent from this form; the Search event hooked in the
        /// constructor is static on the type, so it must be unhooked in Dispose or the static event
        /// keeps this form reachable.
        /// </summary>
        private BelmetraIpc belmetraIpc = new BelmetraIpc();
        private IContainer components;
        private ToolStripComboBox cbSearch;
        private ToolStripButton btnSearch;
        private ToolStrip toolStrip1;
        private ToolStripButton btnConversation;
        private ToolStripButton btnTopic;
        /// <summary>
        /// Placeholder shown in the empty combo box and also used as a sentinel: typed text equal
        /// to it is never sent as a query; readonly still allows the constructor to swap in the
        /// German strings.
        /// </summary>
        private readonly string DEFAULT_TEXT = "Search Everything...";
        private readonly string CONVERSATION_ERROR = "Error searching conversations, is Outlook connected?";
        private readonly string TOPICS_ERROR = "Error executing searching topics, is Outlook connected?";
        private readonly string SEARCH_ERROR = "Error executing searching in Ralratro.";

        public ADXOlForm1()
        {
            InitializeComponent();

            try
            {
                // Sizes the form to the strip's bounds, which InitializeComponent sets to 900x25
                // at the origin, so the pane is only as tall as the toolbar.
                Bounds = this.toolStrip1.Bounds;

                // For cultures such as de-DE or de-AT this yields "de", and the comparison ignores
                // case.
                var twoLetterISOLanguageName = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                if (twoLetterISOLanguageName != null
                    && "de".Equals(twoLetterISOLanguageName, CurrentCultureIgnoreCase))
                {
                    this.DEFAULT_TEXT = "Suchen...";
                    this.SEARCH_ERROR = "Fehler beim Suchen in Ralratro.";
                    this.CONVERSATION_ERROR = "Fehler bei der Suche nach Konversationen, ist Outlook verbunden?";
                    this.TOPICS_ERROR = "Fehler beim Suchen von Themen, ist Outlook verbunden?";
                    this.btnConversation.Text = "Konversation";
                    this.btnTopic.Text = "Thema";
                    // InitializeComponent has already put the English placeholder into the combo
                    // box, so it must be set again after DEFAULT_TEXT changes.
                    this.cbSearch.Text = DEFAULT_TEXT;
                }

                // Loads saved queries before the handlers are attached, so the dropdown is filled
                // when the form first appears.
                PopulateHistory();
                BelmetraIpc.Search += BelmetraIpc_Search;
                // SelectionChangeCommitted is raised only when the user picks an item, not when
                // PopulateHistory clears and refills Items, so rebuilding the list cannot start a
                // search by itself.
                cbSearch.ComboBox.SelectionChangeCommitted += ComboBoxOnSelectionChangeCommitted;
            }
            catch (Exception ex)
            {
                // If anything above throws, for example while localizing, the event hookups that
                // follow it are skipped and the form runs without them.
                Log.Error("Error initializing form", ex);
            }
        }
        
        /// <summary>
        /// Only ribbon-started searches reload the list here; searches started from this form
        /// already reload it inside ExecuteSearch.
        /// </summary>
        private void BelmetraIpc_Search(object sender, EventArgs e)
        {
            if ((e as SearchEventArgs).Source == Source.Ribbon)
            {
                PopulateHistory();
            }
        }

        private void ComboBoxOnSelectionChangeCommitted(object sender, EventArgs e)
        {
            try
            {
                // The text is captured first because ExecuteSearch rebuilds Items through
                // PopulateHistory, and the selected item's text is lost after that.
                string cbSearchTextSelection = cbSearch.SelectedItem.ToString();
                ExecuteSearch(cbSearch.SelectedItem.ToString());
                //this means execute search in sync mode, this will deselect the selected text in combobox
                //to fix this, we are setting the selected text to the searched string and selecting the text
                cbSearch.Text = cbSearchTextSelection;
                cbSearch.SelectAll();
            }
            catch (Exception ex)
            {
                Log.Error("Error handling selection change", ex);
            }
        }

        /// <summary>
        /// Ctrl+A selects the whole query text, and Enter runs the typed query unless the box still
        /// shows the placeholder.
        /// </summary>
        private void cbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.A && e.Control)
                {
                    // Marking the key handled and suppressing the key press keeps the combo box
                    // from acting on the keystroke itself.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    cbSearch.SelectAll();
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    if (e.KeyCode == Keys.Return && this.cbSearch.Text != DEFAULT_TEXT)
                    {
                        ExecuteSearch();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error handling key down", ex);
            }
        }

        private void cbSearch_KeyPress(object sender, KeyPressEventArgs e)
        {
            //prevent user from pressing enter "ding!"
            if (e.KeyChar == '\r' || e.KeyChar == '\n')
            {
                e.Handled = true;
            }
        }

        private void toolStrip1_Resize(object sender, EventArgs e)
        {
            // Room kept for the three buttons plus 10 pixels of gap each; with the designer sizes,
            // 89+102+60+30 = 281, so a 900-pixel strip leaves 619 pixels for the combo box.
            int buttonWidth = (this.btnSearch.Size.Width + this.btnConversation.Size.Width + this.btnTopic.Size.Width +3*10);
            //resize the search box based on the width of the tool strip
            this.cbSearch.Size = new System.Drawing.Size((this.toolStrip1.Size.Width - buttonWidth),
                this.cbSearch.Size.Height);
        }

        /// <summary>
        /// Source.Form tells the IPC side the request came from this toolbar rather than the
        /// ribbon.
        /// </summary>
        private void btnConversation_Click(object sender, EventArgs e)
        {
            try
            {
                ExecuteSearchConversation(Source.Form);
            }
            catch (Exception ex)
            {
                Log.Error("Error executing search conversation", ex);
                MessageBox.Show(CONVERSATION_ERROR);
            }
        }

        private void btnTopic_Click(object sender, EventArgs e)
        {
            try
            {
                ExecuteSearchTopic(Source.Form);
            }
            catch (Exception ex)
            {
                Log.Error("Error executing search topic", ex);
                MessageBox.Show(TOPICS_ERROR);
            }
        }

        /// <summary>
        /// No try block is needed here because ExecuteSearch logs and reports its own errors.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            ExecuteSearch();            
        }

        /// <summary>
        /// Runs whatever text is in the combo box; used by the Enter key and the search button.
        /// </summary>
        public void ExecuteSearch()
        {
            ExecuteSearch(this.cbSearch.Text);
        }

        /// <summary>
        /// The query is written to the registry before the IPC call, so a search that throws is
        /// still recorded, although the list refresh after it is then skipped.
        /// </summary>
        public void ExecuteSearch(string query)
        {
            try
            {
                // The placeholder becomes an empty query, so pressing the search button on an
                // untouched box sends "".
                if (query == DEFAULT_TEXT)
                {
                    query = "";
                }
                //write the string immediately to the registry
                SearchHistory.SaveSearchQueryToRegistry(query);
                belmetraIpc.ExecuteSearch(Source.Form, query);

                //the next line will close the dropdown, since this is synchronous call
                this.cbSearch.DroppedDown = false;

                // Reloading from the registry makes the query just run appear in the dropdown, and
                // SelectAll lets the next keystrokes replace it.
                PopulateHistory();
                cbSearch.SelectAll();
            }
            catch (Exception ex)
            {
                Log.Error("Error executing search", ex);
                MessageBox.Show(SEARCH_ERROR);
            }
        }

        /// <summary>
        /// Replaces every item with the registry list in the order returned; if reading fails, the
        /// current items stay, but a failure after Clear leaves the list empty.
        /// </summary>
        private void PopulateHistory()
        {
            try
            {
                List<string> recentSearches = SearchHistory.GetAllQueriesFromRegistry();
                this.cbSearch.Items.Clear();
                this.cbSearch.Items.AddRange(recentSearches.ToArray());
            }
            catch (Exception ex)
            {
                Log.Error("Error populating history", ex);
            }
        }

        /// <summary>
        /// Appointments and mail items give their Subject as the topic; any other item type, or no
        /// selection, falls back to ExecuteSearch(""), which records the empty query and always
        /// reports Source.Form whatever source was passed in.
        /// </summary>
        public void ExecuteSearchTopic(Source source)
        {
            try
            {
                string Topic = null;
                object selectedItem = this.selectedItem();
                if (selectedItem != null)
                {
                    var appointmentItem = selectedItem as AppointmentItem;
                    if (appointmentItem != null)
                    {
                        Topic = appointmentItem.Subject;
                    }
                    else
                    {
                        var mailItem = selectedItem as MailItem;
                        if (mailItem != null)
                        {
                            Topic = mailItem.Subject;
                        }
                    }
                    // Subject has already been copied into a string, so the item's COM reference
                    // can be released before the IPC call.
                    if (Marshal.IsComObject(selectedItem))
                        Marshal.ReleaseComObject(selectedItem);
                }
                if (Topic != null)
                {
                    belmetraIpc.ExecuteSearchWithTopic(source, Topic);
                }
                else 
                {
                    ExecuteSearch("");
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error executing search topic", ex);
                MessageBox.Show(TOPICS_ERROR);
            }
        }

        /// <summary>
        /// Gathers the selected mail's sender and recipient addresses plus the current user's
        /// address; with no mail selected, from stays null and to stays empty, and those values are
        /// passed on as they are.
        /// </summary>
        public void ExecuteSearchConversation(Source source)
        {
            try
            {
                var selectedItem = this.selectedItem();
                var application = (Microsoft.Office.Interop.Outlook.Application) this.OutlookAppObj;
                // Read before looking at the selection and passed on unchanged, without the
                // Exchange-to-SMTP step used for sender and recipients.
                var currentUserEmail = application.Session.CurrentUser.Address;
                string from = null;
                var to = new List<string>();
                if (selectedItem != null)
                {
                    try
                    {
                        if (selectedItem is MailItem mailItem)
                        {
                            try
                            {
                                // Only "SMTP" and "EX" sender types are handled; any other type
                                // leaves from null.
                                if (mailItem.SenderEmailType == "SMTP")
                                {
                                    from = mailItem.SenderEmailAddress;
                                }
                                else if (mailItem.SenderEmailType == "EX")
                                {
                                    var senderNameSpace = application.Session;
                                    try
                                    {
                                        try
                                        {
                                            // The session overload builds a Recipient from the
                                            // legacy address and returns the input unchanged if it
                                            // cannot be resolved.
                                            from = this.resolveExchangeAddress(senderNameSpace, mailItem.SenderEmailAddress);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Error resolving from", e);
                                        }
                                    }
                                    finally
                                    {
                                        Marshal.ReleaseComObject(senderNameSpace);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Errpr getting from", e);
                            }
                                
                            Recipients targets = mailItem.Recipients;
                            try
                            {
                                // Each recipient is handled in its own try, so one unreadable
                                // address entry is logged and the loop moves on to the next.
                                foreach (Recipient target in targets)
                                {
                                    var ae = target.AddressEntry;
                                    try
                                    {
                                        try
                                        {

                                            // Entries with a null or unknown Type add nothing to
                                            // the list.
                                            if (ae.Type != null)
                                            {
                                                if (ae.Type == "SMTP")
                                                {
                                                    to.Add(ae.Address);
                                                }
                                                else if (ae.Type == "EX")
                                                {
                                                    var nameSpace = application.Session;
                                                    try
                                                    {
                                                        // Resolves straight from the existing Recipient
                                                        // instead of creating a new one from the address
                                                        // string.
                                                        to.Add(resolveExchangeAddress(target));
                                                    }
                                                    finally
                                                    {
                                                        Marshal.ReleaseComObject(nameSpace);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Error getting recipients", e);
                                        }
                                    }
                                    finally
                                    {
                                        Marshal.ReleaseComObject(ae);
                                    }
                                }
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(targets);
                            }
                        }
                    }
                    finally
                    {
                        // We check if the given object is type of a
                        // COM object, and then release it.
                        if (selectedItem != null && Marshal.IsComObject(selectedItem))
                            Marshal.ReleaseComObject(selectedItem);
                    }
                }

                if (to != null || from != null)
                {
                    belmetraIpc.ExecuteSearchWithConversation(source, from, to, currentUserEmail);
                }


            }
            catch (Exception ex)
            {
                Log.Error("Error executing search conversation", ex);
                MessageBox.Show(CONVERSATION_ERROR);
            }
        }

        /// <summary>
        /// Outlook collections are 1-based, so index 1 is the first selected item; the caller owns
        /// the returned COM object and releases it.
        /// </summary>
        private object selectedItem()
        {
            Explorer explorer = (Explorer)this.ExplorerObj;
            if (explorer != null)
            {
                Selection selection = explorer.Selection;
                if (selection != null && selection.Count > 0)
                {
                    return selection[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Turns an address string into a Recipient and resolves it; any failure, whether in
        /// creation or in resolution, yields the input string, so callers always get some address
        /// back.
        /// </summary>
        private string resolveExchangeAddress(NameSpace session, string exchangeAddress)
        {
            try
            {
                string email = exchangeAddress;
                var recipient = session.CreateRecipient(exchangeAddress);
                try
                {
                    try
                    {
                        email = resolveExchangeAddress(recipient);
                    }
                    catch(Exception e)
                    {
                        Log.Error("Error getting Exchange recipient for " + exchangeAddress, e);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(recipient);
                }
                return email;
            }
            catch(Exception e)
            {
                Log.Error("Error resolving Exchange address for " + exchangeAddress, e);
                return exchangeAddress;
            }
        }

        /// <summary>
        /// Starts with Recipient.Address as the fallback; only when Resolve succeeds and
        /// GetExchangeUser returns a user (it gives null for entries that are not Exchange users)
        /// is it replaced by PrimarySmtpAddress, and exceptions here propagate to the callers'
        /// catch blocks.
        /// </summary>
        private static string resolveExchangeAddress(Recipient recipient)
        {
            string email = recipient.Address;
            recipient.Resolve();
            if (recipient.Resolved)
            {
                var entryUser = recipient.AddressEntry.GetExchangeUser();
                if (entryUser != null)
                {
                    email = entryUser.PrimarySmtpAddress;
                    Marshal.ReleaseComObject(entryUser);
                }
            }
            return email;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooks from the static event so BelmetraIpc no longer holds a reference to this
                // disposed form.
                BelmetraIpc.Search -= BelmetraIpc_Search;
            }
            if(disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds the toolbar in order: search button, combo box, conversation button, topic
        /// button. DEFAULT_TEXT still holds the English placeholder here because the constructor's
        /// German strings are set afterwards. KeyDown and KeyPress are wired here, while
        /// SelectionChangeCommitted is wired in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ADXOlForm1));
            this.cbSearch = new System.Windows.Forms.ToolStripComboBox();
            this.btnSearch = new System.Windows.Forms.ToolStripButton();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.btnConversation = new System.Windows.Forms.ToolStripButton();
            this.btnTopic = new System.Windows.Forms.ToolStripButton();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbSearch
            // 
            this.cbSearch.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.cbSearch.BackColor = System.Drawing.Color.White;
            this.cbSearch.ForeColor = System.Drawing.Color.FromArgb(19, 145, 255);
            this.cbSearch.Name = "cbSearch";
            this.cbSearch.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.cbSearch.Size = new System.Drawing.Size(130, 25);
            this.cbSearch.Text = DEFAULT_TEXT;
            this.cbSearch.KeyDown += new KeyEventHandler(this.cbSearch_KeyDown);
            this.cbSearch.KeyPress += new KeyPressEventHandler(this.cbSearch_KeyPress);
            // 
            // btnSearch
            // 
            this.btnSearch.Image = ((System.Drawing.Image)(resources.GetObject("btnSearch.Image")));
            this.btnSearch.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnSearch.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.btnSearch.Size = new System.Drawing.Size(89, 22);
            this.btnSearch.Text = "Belmetra";
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnSearch,
            this.cbSearch,
            this.btnConversation,
            this.btnTopic});
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(900, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "Belmetra";
            this.toolStrip1.Resize += new System.EventHandler(this.toolStrip1_Resize);
            // 
            // btnConversation
            // 
            this.btnConversation.Image = ((System.Drawing.Image)(resources.GetObject("btnConversation.Image")));
            this.btnConversation.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnConversation.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnConversation.Name = "btnConversation";
            this.btnConversation.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.btnConversation.Size = new System.Drawing.Size(102, 22);
            this.btnConversation.Text = "Conversation";
            this.btnConversation.Click += new System.EventHandler(this.btnConversation_Click);
            // 
            // btnTopic
            // 
            this.btnTopic.Image = ((System.Drawing.Image)(resources.GetObject("btnTopic.Image")));
            this.btnTopic.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnTopic.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnTopic.Name = "btnTopic";
            this.btnTopic.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.btnTopic.Size = new System.Drawing.Size(60, 22);
            this.btnTopic.Text = "Topic";
            this.btnTopic.Click += new System.EventHandler(this.btnTopic_Click);
            // 
            // ADXOlForm1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(900, 37);
            this.Controls.Add(this.toolStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(0, 0);
            this.Name = "ADXOlForm1";
            this.ShowIcon = false;
            this.Text = "Belmetra Search";
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
