/*
 * Sitecore pipeline processors and a helper that change page and field rendering when a request
 * carries ixrovik=1. In that mode, SuppressPageExtenders stops the Experience Editor page
 * extenders and SkipForEditor stops chrome data collection. RenderWebEditing skips the base
 * web-editing output unless the EditorSwitcher is on. RenderField wraps text fields in a span
 * carrying item, field, language and version attributes. PlaceholderMarker writes a start script
 * tag when it is constructed and an end tag when it is disposed, so a using block brackets the
 * placeholder output.
 */
namespace Ixrovik.Mvc
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Web;

    using Microsoft.Extensions.DependencyInjection;

    using Ixrovik.ExperienceEditor;

    using Sitecore;
    using Sitecore.Abstractions;
    using Sitecore.Common;
    using Sitecore.Data;
    using Sitecore.Data.Fields;
    using Sitecore.Data.Items;
    using Sitecore.DependencyInjection;
    using Sitecore.Diagnostics;
    using Sitecore.Mvc.Pipelines;
    using Sitecore.Mvc.Pipelines.Request.RequestEnd;
    using Sitecore.Pipelines;
    using Sitecore.Pipelines.GetChromeData;
    using Sitecore.Pipelines.RenderField;
    using Sitecore.SecurityModel;
    using Sitecore.Text;
    using Sitecore.Web;
    using Sitecore.Web.UI.PageModes;

    // https://support.sitecore.com/kb?id=kb_article_view&sysparm_article=KB1001278

    public class SuppressPageExtenders : Sitecore.Mvc.ExperienceEditor.Pipelines.Request.RequestEnd.AddPageExtenders
    {
        public override void Process(RequestEndArgs args)
        {
            // Request["ixrovik"] is looked up across the query string, form, cookies and server
            // variables. Only the exact value "1" switches the mode on.
            if (HttpContext.Current.Request["ixrovik"] == "1")
            {
                args.AbortPipeline();
            }
            else
            {
                base.Process(args);
            }
        }
    }

    public class PlaceholderMarker : IDisposable
    {
        private bool _disposed;
        private readonly TextWriter _writer;
        private readonly string _name;

        /// <summary>
        /// Only the exact string "false" in chromeData.Custom["editable"] marks the placeholder as
        /// not editable. A missing or non-string value counts as editable.
        /// </summary>
        public PlaceholderMarker(TextWriter writer, string name, string description, ChromeData chromeData)
        {
            Assert.ArgumentNotNull(writer, "writer");

            this._writer = writer;
            this._name = name;

            bool editable = (chromeData.Custom["editable"] as string) != "false";
            this._writer.Write("<script data-placeholder-start='" + this._name + "' data-description='" + description + "' data-editable='" + editable.ToString().ToLowerInvariant() + "'></script>");
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes the end tag get written at most once, even if Dispose is called
        /// repeatedly. The tag is written only on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                this._writer.Write("<script data-placeholder-end='" + this._name + "' ></script>");
            }

            this._disposed = true;
        }
    }

    public class RenderField
    {
        public void Process(RenderFieldArgs args)
        {
            if (HttpContext.Current.Request["ixrovik"] != "1")
            {
                return;
            }

            // When the item has no field by that name, the lookup gives null and the output is
            // left untouched.
            Field field = args.Item.Fields[args.FieldName];

            if (field == null)
            {
                return;
            }

            // In preview mode an empty field aborts the pipeline, so later processors add nothing
            // for it.
            if (HttpContext.Current.Request["alpaca_preview"] == "1" && string.IsNullOrEmpty(field.Value))
            {
                args.AbortPipeline();
                return;
            }

            // This is a substring test on the type key: any type whose key contains "text", such
            // as "rich text", gets wrapped, and other types keep their default output.
            if (field.TypeKey.Contains("text") == false)
            {
                return;
            }

            // The opening span is prepended to FirstPart and closed in LastPart, so the rendered
            // value sits between them. The placeholder attribute shows the field name in brackets.
            args.Result.FirstPart = $"<span data-fieldid='{field.ID.Guid}'" +
            $" data-itemid='{args.Item.ID.Guid}'" +
            $" data-language='{args.Item.Language}' data-version='{args.Item.Version.Number}'" +
            (field.TypeKey == "rich text" ? " data-is-richtext='true'" : "") +
            " placeholder=\"[" + field.Name + "]\" contenteditable=\"false\">" + args.Result.FirstPart;

            args.Result.LastPart += "</span>";
            // Aborting here keeps later render-field processors from adding their own markup
            // around this span.
            args.AbortPipeline();
        }
    }

    public class RenderWebEditing : Sitecore.Pipelines.RenderField.RenderWebEditing
    {
        public void Process(RenderFieldArgs args)
        {
            // Base web-editing output is added only when the EditorSwitcher is on or the request
            // is not in "ixrovik" mode. Even then it is skipped when FirstPart already carries
            // scChromeData markup, so chrome is not emitted twice.
            if (Switcher<bool, EditorSwitcher>.CurrentValue || HttpContext.Current.Request["ixrovik"] != "1")
            {
                if (args.Result.FirstPart != null && args.Result.FirstPart.Contains("scChromeData"))
                {
                    return;
                }

                base.Process(args);
            }
        }
    }

    public class SkipForEditor : GetChromeDataProcessor
    {
        /// <summary>
        /// The base processor receives the BaseClient resolved from Sitecore's service provider.
        /// </summary>
        public SkipForEditor() : base(ServiceLocator.ServiceProvider.GetService<BaseClient>()) { }

        public override void Process(GetChromeDataArgs args) 
        {
            // A "run_in_ixrovik" value that is not a bool counts as false.
            if (HttpContext.Current.Request["ixrovik"] == "1" || (args.CustomData["run_in_ixrovik"] as bool? ?? false))
            {
                args.AbortPipeline();
            }
        }
    }
}
