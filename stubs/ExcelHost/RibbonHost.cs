/*
 * Stand-in for Excel's ribbon and cell context menus: reads the customUI XML an ExcelRibbon class
 * returns, binds its callbacks by name (onLoad, onAction, getImage, getPressed, getLabel) as
 * Excel does, and lets the host click controls, flip toggle buttons and list them. Nothing is
 * drawn; an image counts as loaded when getImage returns one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    internal sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
        public string Id { get; }
        public string Tag { get; }
        public object Context => null;
    }

    internal sealed class RibbonHost : IRibbonUI
    {
        internal sealed class Control
        {
            public string Id, Kind, Label, Tag, Where;
            public XElement Xml;
            public bool? Image;      // null: declares no getImage
            public bool? Pressed;    // toggle buttons and check boxes
            public string Attr(string name) => (string)Xml.Attribute(name);
        }

        readonly ExcelRibbon ribbon;
        public readonly List<Control> Controls = new List<Control>();
        static readonly HashSet<string> Skip = new HashSet<string> { "customUI", "ribbon", "tabs", "contextMenus", "menuSeparator", "separator", "commands", "backstage" };

        public RibbonHost(ExcelRibbon r) { ribbon = r; }
        public string Name => ribbon.GetType().FullName;

        public void Load()
        {
            string xml = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
            if (string.IsNullOrEmpty(xml)) return;
            var doc = XDocument.Parse(xml);
            foreach (var e in doc.Descendants())
            {
                string id = (string)e.Attribute("id");
                if (id == null || Skip.Contains(e.Name.LocalName)) continue;
                var menu = e.Ancestors().FirstOrDefault(a => a.Name.LocalName == "contextMenu");
                var c = new Control { Id = id, Kind = e.Name.LocalName, Xml = e, Tag = (string)e.Attribute("tag"),
                                      Where = menu != null ? (string)menu.Attribute("idMso") : null };
                Controls.Add(c);
            }
            string onLoad = (string)doc.Root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, "onLoad", this);
            foreach (var c in Controls) Refresh(c);
        }

        /// <summary>Asks the callbacks again for the control's label, image and pressed state.</summary>
        void Refresh(Control c)
        {
            c.Label = c.Attr("label");
            if (c.Attr("getLabel") != null && Call(c.Attr("getLabel"), c.Id, Ctl(c)) is string l) c.Label = l;
            if (c.Attr("getImage") != null)
            {
                object img = Call(c.Attr("getImage"), c.Id, Ctl(c));
                c.Image = img != null;
                (img as IDisposable)?.Dispose();
            }
            else if (c.Attr("imageMso") != null || c.Attr("image") != null) c.Image = true;
            if (c.Attr("getPressed") != null && Call(c.Attr("getPressed"), c.Id, Ctl(c)) is bool p) c.Pressed = p;
            else if (c.Kind == "toggleButton" || c.Kind == "checkBox") c.Pressed = c.Pressed ?? false;
        }

        RibbonControl Ctl(Control c) => new RibbonControl(c.Id, c.Tag);

        public void InvalidateControl(string controlId)
        {
            foreach (var c in Controls.Where(x => x.Id == controlId)) Refresh(c);
        }

        public Control Find(string id) => Controls.FirstOrDefault(c => c.Id == id);

        /// <summary>A click: onAction(control), or for a toggle button onAction(control, !pressed).</summary>
        public void Click(Control c)
        {
            string action = c.Attr("onAction");
            if (action == null) { Console.Error.WriteLine("control '" + c.Id + "' has no onAction"); return; }
            if (c.Kind == "toggleButton" || c.Kind == "checkBox") { Toggle(c, !(c.Pressed ?? false)); return; }
            Call(action, c.Id, Ctl(c));
        }

        public void Toggle(Control c, bool pressed)
        {
            string action = c.Attr("onAction");
            if (action == null) { Console.Error.WriteLine("control '" + c.Id + "' has no onAction"); return; }
            c.Pressed = pressed;
            Call(action, c.Id, Ctl(c), pressed);
            Refresh(c);
        }

        /// <summary>Calls the ribbon class's public method of that name; its exception goes to stderr.</summary>
        object Call(string method, string id, params object[] args)
        {
            var m = ribbon.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                          .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m == null) { Console.Error.WriteLine("ribbon callback " + method + " with " + args.Length + " argument(s) not found (" + id + ")"); return null; }
            return Host.Guard(method + "(" + id + ")", () => m.Invoke(ribbon, args));
        }
    }
}
