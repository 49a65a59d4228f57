// Stand-in for Add-in Express's AddinExpress.MSO namespace (not served here). It keeps the
// module, its ribbon controls and their events; Office itself is played by the host that
// creates the module and calls ConnectToHost.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaOutlook }

    public enum ADXRibbons { msrOutlookExplorer }

    public enum ADXRibbonXControlSize { Regular, Large }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    public delegate void ADXRibbonOnActionChange_EventHandler(object sender, IRibbonControl control, string text);

    public class ADXAddinModule : Component
    {
        private readonly List<AddinExpress.OL.ADXOlFormsManager> formsManagers = new List<AddinExpress.OL.ADXOlFormsManager>();

        public string AddinName { get; set; }
        public string Description { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool HandleShortcuts { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public virtual IContainer GetContainer()
        {
            return null;
        }

        public virtual void UninstallControls()
        {
        }

        public static void ADXRegister(Type t)
        {
        }

        public static void ADXUnregister(Type t)
        {
        }

        internal void AddFormsManager(AddinExpress.OL.ADXOlFormsManager manager)
        {
            formsManagers.Add(manager);
        }

        /// <summary>
        /// What Office does when it loads the add-in: hands over its Application and the explorer
        /// window, so that each forms manager creates its forms there.
        /// </summary>
        public void ConnectToHost(object application, object explorer)
        {
            foreach (var manager in formsManagers)
                manager.CreateForms(application, explorer);
        }
    }

    public class ADXRibbonControl : Component, IRibbonControl
    {
        public ADXRibbonControl(IContainer container)
        {
            container?.Add(this);
        }

        public string Id { get; set; }
        public string Caption { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public Color ImageTransparentColor { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public bool Shared { get; set; }
    }

    public class ADXRibbonContainer : ADXRibbonControl
    {
        public ADXRibbonContainer(IContainer container) : base(container) { }

        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonTab : ADXRibbonContainer
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
    }

    public class ADXRibbonGroup : ADXRibbonContainer
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonSeparator : ADXRibbonControl
    {
        public ADXRibbonSeparator(IContainer container) : base(container) { }
    }

    public class ADXRibbonItem : ADXRibbonControl
    {
        public ADXRibbonItem(IContainer container) : base(container) { }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }

        public ADXRibbonXControlSize Size { get; set; }

        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>What Office does when the user clicks the button.</summary>
        public void RaiseClick(bool pressed)
        {
            OnClick?.Invoke(this, this, pressed);
        }
    }

    public class ADXRibbonComboBox : ADXRibbonControl
    {
        public ADXRibbonComboBox(IContainer container) : base(container) { }

        public string Text { get; set; }
        public bool ShowCaption { get; set; }
        public string SizeString { get; set; }
        public string SuperTip { get; set; }
        public List<ADXRibbonItem> Items { get; } = new List<ADXRibbonItem>();

        public event ADXRibbonOnActionChange_EventHandler OnChange;

        /// <summary>What Office does when the user enters or picks a text: the box takes it, then OnChange fires.</summary>
        public void RaiseChange(string text)
        {
            Text = text;
            OnChange?.Invoke(this, this, text);
        }
    }
}
