/*
 * Wraps page elements as Dollop objects. GetDollop caches one per element in jQuery data and
 * creates a Popup the first time. AddAction registers named handlers, which a single body click
 * listener dispatches by the nearest data-action attribute. A Popup re-renders its saved HTML on
 * Display, closes on any click inside itself and runs its callback lists. MarkKeyInput stamps
 * KeyTime on each keydown.
 */
using System;
using System.Collections.Generic;
using jQueryApi;
using Nsb.Classes;

namespace BelriniaDollops
{
    public class Dollop
    {
        private static readonly Dictionary<string, Action<Dollop>> Actions = new Dictionary<string, Action<Dollop>>();
        public static long KeyTime;
        public jQueryObject Element;
        public WpOptions Opts;

        public static jQueryObject HasFocus { get { return jQuery.Select(".KeyInput:focus"); } }

        public virtual void Display()
        {
            Element.Show();
        }

        public virtual void Close()
        {
            Element.Hide();
        }

        public static void AddAction(string name, Action<Dollop> fn)
        {
            // The body listener is bound only when the first action is added, so later names never
            // bind it twice.
            if (Actions.Count == 0)
            {
                jQuery.Select("body").Click(RunAction);
            }
            Actions[name] = fn;
        }

        private static void RunAction(jQueryEvent e)
        {
            Action<Dollop> fn;
            jQueryObject btn = jQuery.FromElement(e.Target).Closest("[data-action]");
            // A click outside any data-action element, or on an unregistered name, is ignored. The
            // handler gets the Dollop of that data-action element itself.
            if (btn.Length > 0 && Actions.TryGetValue((string)btn.GetDataValue("action"), out fn))
            {
                fn(GetDollop(btn));
            }
        }

        public static Dollop GetDollop(string selector)
        {
            return GetDollop(jQuery.Select(selector));
        }

        public static Dollop GetDollop(jQueryObject el)
        {
            // An element seen for the first time gets a Popup, whose constructor snapshots the
            // element's current inner HTML into Opts.content.
            Dollop dd = (Dollop)el.GetDataValue("dollop");
            if (dd == null)
            {
                dd = new Popup(el);
                el.Data("dollop", dd);
            }
            return dd;
        }

        public static void MarkKeyInput(jQueryObject el)
        {
            el.AddClass("KeyInput").Keydown(delegate(jQueryEvent e)
            {
                KeyTime = new Date().GetTime();
            });
        }
    }

    public class Popup : Dollop
    {
        public readonly List<Action> OnDisplay = new List<Action>();
        public readonly List<Action> OnClose = new List<Action>();

        public Popup(jQueryObject el)
        {
            Element = el;
            Opts = new WpOptions();
            Opts.content = el.GetHtml();
        }

        public override void Display()
        {
            // Unbinding the .Popup namespace first stops repeated Display calls from stacking
            // click handlers. Any click on the element, including on its content, closes it.
            Element.Html(Opts.content).Show().Unbind(".Popup").Bind("click.Popup", delegate(jQueryEvent e)
            {
                Close();
            });
            foreach (Action fn in OnDisplay)
            {
                fn();
            }
        }

        public override void Close()
        {
            base.Close();
            foreach (Action fn in OnClose)
            {
                fn();
            }
        }
    }
}
