// Stand-in for Add-in Express's AddinExpress.OL namespace (not served here): the forms manager
// creates the form named by FormClassName for Outlook's explorer, hands it the Outlook objects,
// and GetCurrentForm returns it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace AddinExpress.OL
{
    public enum ADXOlCachingStrategy { None }

    [Flags]
    public enum ADXOlExplorerItemTypes
    {
        olMailItem = 1,
        olAppointmentItem = 2,
        olContactItem = 4,
        olTaskItem = 8,
        olJournalItem = 16,
        olNoteItem = 32,
        olPostItem = 64,
        olDistributionListItem = 128
    }

    public enum ADXOlExplorerLayout { FolderView }

    public enum ADXRegionBorderStyle { None }

    public enum ADXOlSplitterBehavior { Std }

    public class ADXOlForm : Form
    {
        public object OutlookAppObj { get; internal set; }
        public object ExplorerObj { get; internal set; }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        private ADXOlForm currentForm;

        public ADXOlFormsCollectionItem(IContainer container)
        {
            container?.Add(this);
        }

        /// <summary>
        /// Cached, ExplorerItemTypes, ExplorerLayout and the other settings are only stored in this
        /// stub and nothing reads them. In Add-in Express they decide where and for which folders
        /// the form region is shown.
        /// </summary>
        public ADXOlCachingStrategy Cached { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }
        public string FormClassName { get; set; }
        public bool IsHiddenStateAllowed { get; set; }
        public bool IsMinimizedStateAllowed { get; set; }
        public ADXRegionBorderStyle RegionBorder { get; set; }
        public ADXOlSplitterBehavior Splitter { get; set; }

        public ADXOlForm GetCurrentForm()
        {
            return currentForm;
        }

        internal void CreateForm(Type type, object application, object explorer)
        {
            currentForm = (ADXOlForm)Activator.CreateInstance(type);
            currentForm.OutlookAppObj = application;
            currentForm.ExplorerObj = explorer;
        }
    }

    public class ADXOlFormsManager : Component
    {
        private ADXAddinModule owner;

        public ADXOlFormsManager(IContainer container)
        {
            container?.Add(this);
        }

        public List<ADXOlFormsCollectionItem> Items { get; } = new List<ADXOlFormsCollectionItem>();

        public void SetOwner(ADXAddinModule module)
        {
            owner = module;
            module.AddFormsManager(this);
        }

        internal void CreateForms(object application, object explorer)
        {
            foreach (var item in Items)
            {
                var type = owner.GetType().Assembly.GetType(item.FormClassName, true);
                item.CreateForm(type, application, explorer);
            }
        }
    }
}
