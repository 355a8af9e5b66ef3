/*
 * Carries a tab, its layout and its placed widgets over the service contract and converts Tab and
 * TabWidget to and from the workflow library's types. Tab's converter maps its own fields and
 * builds a new widget list by calling TabWidget's converter on each element. It then hands both
 * objects to BaseContract's converter. TabWidget's converter does the same for a single widget,
 * including the Name, FileName and Settings members it inherits from Widget. Both directions
 * return null for null input, and each type has a nested List for serializing collections.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Web;
    using System.Runtime.Serialization;    
    using Obvetro.Workflow.AppService;
    
    [DataContract]
    public class Tab : BaseContract 
	{    
        [DataMember] public string Banner { get; set; }
        [DataMember] public string Layout { get; set; }
        [DataMember] public int Settings { get; set; }
        [DataMember] public int Ordinal { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public List<TabWidget> Widgets { get; set; }
        [DataMember] public bool DefaultTab { get; set; }


        #region Converter

        public class Converter 
        {
            /// <summary>
            /// A null Widgets on the source becomes an empty list, so an imported tab never has a
            /// null Widgets. A null element inside the source list goes to TabWidget's Import,
            /// which yields null for it.
            /// </summary>
            public static Tab Import(Obvetro.Workflow.AppService.Tab tab)
            {
                if (tab != null)
                {
                    Tab tb = new Tab
                    {
                        Banner=tab.Banner
                        , Layout=tab.Layout
                        , Settings=tab.Settings
                        , Ordinal=tab.Ordinal
                        , Title=tab.Title
                        , DefaultTab=tab.DefaultTab
                        , Widgets=tab.Widgets != null
                            ? new List<TabWidget>(tab.Widgets.Select(w=>TabWidget.Converter.Import(w)))
                            : new List<TabWidget>()
                    };
                    BaseContract.Converter.Import(tab, tb);
                    return tb;
                }
                else return null;
            }

            /// <summary>
            /// Banner and Layout are replaced by string.Empty when null, while Title passes through
            /// even when null. A null Widgets becomes an empty workflow list, so a tab without a
            /// widget list exports with zero widgets rather than a null list.
            /// </summary>
            public static Obvetro.Workflow.AppService.Tab Export(Tab tab)
            {
                if (tab != null)
                {
                    Obvetro.Workflow.AppService.Tab tb = new Obvetro.Workflow.AppService.Tab
                    {
                        Banner = tab.Banner ?? string.Empty
                        , Layout = tab.Layout ?? string.Empty
                        , Settings = tab.Settings
                        , Ordinal = tab.Ordinal
                        , Title = tab.Title
                        , DefaultTab = tab.DefaultTab
                        , Widgets = tab.Widgets != null 
                            ? new List<Obvetro.Workflow.AppService.TabWidget>(tab.Widgets.Select(w => TabWidget.Converter.Export(w)))
                            : new List<Obvetro.Workflow.AppService.TabWidget>()
                    };
                   
                    BaseContract.Converter.Export(tab, tb);
                    return tb;
                }
                else 
                    return null;
            }
		}
        #endregion  

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<Tab> Items { get; set; }
        }
    }

    /// <summary>
    /// Adds placement and per-tab data to Widget; Name, FileName and Settings come from the Widget
    /// base.
    /// </summary>
    [DataContract]
    public class TabWidget : Widget
    {
        [DataMember] public string ClientID { get; set; }
        [DataMember] public string Preferences { get; set; }
        [DataMember] public string Position { get; set; }
        [DataMember] public int WidgetSettings { get; set; }
        [DataMember] public string TabSID { get; set; }
        [DataMember] public string WidgetSID { get; set; }

        #region Converter

        public class Converter
        {
            /// <summary>
            /// Returns null for a null widget. Otherwise it copies the six own fields and the three
            /// Widget fields, then runs BaseContract's converter on the pair.
            /// </summary>
            public static TabWidget Import(Obvetro.Workflow.AppService.TabWidget tabwidget)
            {
                if (tabwidget != null)
                {
                    TabWidget tb = new TabWidget
                    {
                        Name = tabwidget.Name
                        ,ClientID = tabwidget.ClientID
                        ,FileName = tabwidget.FileName
                        ,Preferences = tabwidget.Preferences
                        ,Position = tabwidget.Position
                        ,Settings = tabwidget.Settings
                        ,TabSID = tabwidget.TabSID
                        ,WidgetSettings = tabwidget.WidgetSettings
                        ,WidgetSID = tabwidget.WidgetSID
                    };
                    BaseContract.Converter.Import(tabwidget, tb);
                    return tb;
                }
                else return null;
            }

            /// <summary>
            /// Mirrors Import over the same nine fields and gives null for null input.
            /// Tab.Converter.Export calls it once for each element of a tab's widget list.
            /// </summary>
            public static Obvetro.Workflow.AppService.TabWidget Export(TabWidget tabwidget)
            {
                if (tabwidget != null)
                {
                    Obvetro.Workflow.AppService.TabWidget tb = new Obvetro.Workflow.AppService.TabWidget
                    {
                        Name = tabwidget.Name
                        ,FileName = tabwidget.FileName
                        ,ClientID = tabwidget.ClientID
                        ,Position =tabwidget.Position
                        ,Preferences =tabwidget.Preferences
                        ,Settings = tabwidget.Settings
                        ,TabSID = tabwidget.TabSID
                        ,WidgetSettings =tabwidget.WidgetSettings
                        ,WidgetSID =tabwidget.WidgetSID
                    };

                    BaseContract.Converter.Export(tabwidget, tb);
                    return tb;
                }
                else return null;
            }
        }
        #endregion  

        #region DataContract
        
        /// <summary>
        /// Declared with new so that TabWidget.List names this list of TabWidget items instead of a
        /// List inherited through Widget. The new on Items likewise hides any inherited Items
        /// member.
        /// </summary>
        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public new List<TabWidget> Items { get; set; }
        }
        #endregion
    }
}
