// Stand-in do RevitAPIUI: a faixa (ribbon) em memória: abas, painéis e botões.
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData dados)
        {
            Name = dados.Name;
            ItemText = dados.Text;
            ToolTip = dados.ToolTip;
        }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData dados) : base(dados)
        {
            AssemblyName = dados.AssemblyName;
            ClassName = dados.ClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _itens = new List<RibbonItem>();

        public RibbonPanel(string name) { Name = name; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData dados)
        {
            // Duplicate item names are accepted here, while Revit throws when the panel already
            // holds an item with that name.
            var item = dados is PushButtonData pb ? new PushButton(pb) : new RibbonItem(dados);
            _itens.Add(item);
            return item;
        }

        /// <summary>
        /// Stacking is not kept here: the items are only added one after another, while Revit
        /// stacks them in a single column.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new List<RibbonItem> { AddItem(a), AddItem(b) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => new List<RibbonItem> { AddItem(a), AddItem(b), AddItem(c) };

        public IList<RibbonItem> GetItems() => _itens.AsReadOnly();
    }
}
