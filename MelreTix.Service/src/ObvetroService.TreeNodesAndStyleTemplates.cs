/*
 * Turns workflow categories, processes, forms, power forms and reports into TreeNode objects for
 * an ExtJS tree, and builds the list of XSL style templates found on disk. Each TreeNodeMapper
 * method makes one node per input item; only the category mapper recurses, nesting subcategories
 * under Children. StyleTemplateService.ListTemplates first asks the service cache and, on a miss,
 * scans a folder named after the token's DataID before the shared folder, then caches what it
 * built. Flow only holds data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.IO;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using Obvetro.Workflow.AppService;
using MelreTix.Service.Contracts;
using Category = Obvetro.Workflow.AppService.Category;
using PowerForm = Obvetro.Workflow.AppService.PowerForm;

namespace MelreTix.Service
{
    public partial class ObvetroService : IObvetroService
    {
    }

    //Wrapper class for ExtJS Tree
    [DataContract]
    public class TreeNode
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// SID goes out under the JSON name "id" and Leaf below under "leaf", the lowercase names
        /// an ExtJS tree node uses.
        /// </summary>
        [DataMember(Name = "id")]
        public string SID { get; set; }

        [DataMember(Name = "leaf")]
        public bool Leaf { get; set; }

        /// <summary>
        /// Only MapCategoriesToTreeNodes fills this; every other mapper, and categories without
        /// subcategories, leave it null rather than empty.
        /// </summary>
        [DataMember]
        public virtual List<TreeNode> Children { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        [DataMember]
        public string ModifiedBy { get; set; }

        [DataMember]
        public int ObjectPermissions { get; set; }

        [DataMember]
        public DateTime? CreatedDate { get; set; }

        [DataMember]
        public DateTime? ModifiedDate { get; set; }

        [DataMember]
        public string PublishStatus { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string CategorySID { get; set; }

        [DataMember]
        public int? Version { get; set; }

        /// <summary>
        /// Only the process mapper sets this, to the string form of the process's BypassStart.
        /// </summary>
        [DataMember]
        public string TypeSpecificData { get; set; }

        /// <summary>
        /// Only processes set this; nodes from every other mapper keep 0.
        /// </summary>
        [DataMember]
        public int ObjectID { get; set; }
    }

    /// <summary>
    /// Adds no members; it serializes with the same contract as TreeNode.
    /// </summary>
    [DataContract]
    public class ProcessTreeNode : TreeNode { }

    public class TreeNodeMapper
    {

        /// <summary>
        /// Builds the tree depth-first, recursing for each category that has subcategories.
        /// Example: category A holding B, where B has none, gives A with Children [B]; B is marked
        /// leaf only when object_type is "category", so for other listings B stays expandable.
        /// </summary>
        public List<TreeNode> MapCategoriesToTreeNodes(IEnumerable<Category> categories, string object_type)
        {
            List<TreeNode> tree = new List<TreeNode>();

            foreach (Category c in categories)
            {
                TreeNode node = new TreeNode();
                node.Name = c.Name;
                node.SID = c.SID;

                // A null and an empty subcategory list both end the recursion, and in either case
                // Children stays null.
                if (c.SubCategories != null && c.SubCategories.Count > 0)
                    node.Children = MapCategoriesToTreeNodes(c.SubCategories, object_type);
                else
                {

                    // The comparison is exact and case-sensitive, so "Category" does not mark
                    // leaves.
                    if (object_type == "category")
                    {
                        node.Leaf = true;// Set the leaf property only if we're listing categories not categories + processes
                    }
                }

                node.CategorySID = c.CategorySID;
                node.Description = c.Description;
                node.ObjectPermissions = c.ObjectPermissions;
                tree.Add(node);
            }


            return tree;
        }

        /// <summary>
        /// Every process becomes a leaf; it is the only mapper that fills ObjectID and
        /// TypeSpecificData, and it converts PublishStatus to a string.
        /// </summary>
        public List<TreeNode> MapProcessesToTreeNodes(IEnumerable<Obvetro.Workflow.AppService.Process> processes)
        {
            List<TreeNode> tree = new List<TreeNode>();

            foreach (Obvetro.Workflow.AppService.Process proc in processes)
            {
                TreeNode node = new TreeNode();
                node.Name = proc.Name;
                node.SID = proc.SID;
                node.Leaf = true;
                node.Description = proc.Description;
                node.PublishStatus = proc.PublishStatus.ToString();
                node.Version = proc.Version;
                node.CreatedDate = proc.CreatedDate;
                node.CreatedBy = proc.CreatedByName;
                node.ModifiedBy = proc.ModifiedByName;
                node.ModifiedDate = proc.ModifiedDate;
                node.TypeSpecificData = proc.BypassStart.ToString();
                node.ObjectPermissions = proc.ObjectPermissions;

                node.ObjectID = proc.ID;

                tree.Add(node);
            }

            return tree;
        }

        /// <summary>
        /// Forms map like processes but take Description from FormDescription and set no Version,
        /// PublishStatus or ObjectID.
        /// </summary>
        public List<TreeNode> MapFormsToTreeNodes(IEnumerable<Obvetro.Workflow.AppService.FormBuilder.Form> forms)
        {
            List<TreeNode> tree = new List<TreeNode>();

            foreach (Obvetro.Workflow.AppService.FormBuilder.Form form in forms)
            {
                TreeNode node = new TreeNode();
                node.Name = form.Name;
                node.SID = form.SID;
                node.Leaf = true;
                node.Description = form.FormDescription;
                node.CreatedDate = form.CreatedDate;
                node.ModifiedDate = form.ModifiedDate;
                node.CreatedBy = form.CreatedByName;
                node.ModifiedBy = form.ModifiedByName;
                node.ObjectPermissions = form.ObjectPermissions;

                tree.Add(node);
            }



            return tree;
        }

        /// <summary>
        /// Same mapping as forms, with Version added.
        /// </summary>
        public List<TreeNode> MapPowerFormsToTreeNodes(IEnumerable<PowerForm> pforms)
        {
            List<TreeNode> tree = new List<TreeNode>();

            foreach (PowerForm pform in pforms)
            {
                TreeNode node = new TreeNode();
                node.Name = pform.Name;
                node.SID = pform.SID;
                node.Leaf = true;
                node.Description = pform.Description;
                node.CreatedDate = pform.CreatedDate;
                node.ModifiedDate = pform.ModifiedDate;
                node.CreatedBy = pform.CreatedByName;
                node.ModifiedBy = pform.ModifiedByName;
                node.ObjectPermissions = pform.ObjectPermissions;
                node.Version = pform.Version;

                tree.Add(node);
            }



            return tree;
        }

        /// <summary>
        /// Takes a List because it walks it with List.ForEach; the report type is sent as a string
        /// in Type.
        /// </summary>
        public List<TreeNode> MapReportsToTreeNodes(List<Obvetro.Workflow.AppService.Report50.Report> reports)
        {
            List<TreeNode> treeNodes = new List<TreeNode>();

            reports.ForEach(r =>
            {
                TreeNode node = new TreeNode();
                node.Name = r.Name;
                node.SID = r.SID;
                node.Leaf = true;
                node.Description = r.Description;
                node.CreatedDate = r.CreatedDate;
                node.ModifiedDate = r.ModifiedDate;
                node.CreatedBy = r.CreatedByName;
                node.ModifiedBy = r.ModifiedByName;
                node.ObjectPermissions = r.ObjectPermissions;
                node.Type = r.ReportType.ToString();

                treeNodes.Add(node);
            });

            return treeNodes;
        }
    }

    public class StyleTemplate
    {
        public string TemplatePath { get; set; }
        public string TemplateName { get; set; }
        public string TemplateFile { get; set; }
        public string TemplateDescription { get; set; }

        /// <summary>
        /// PreviewImage stays "blank.gif" unless the template header supplies a "Preview Image:"
        /// line.
        /// </summary>
        private string _previewimage = "blank.gif";
        public string PreviewImage
        {
            get
            {
                return _previewimage;
            }
            set
            {
                _previewimage = value;
            }
        }
    }

    public class StyleTemplateService
    {
        public List<StyleTemplate> ListTemplates(Obvetro.Workflow.AppService.Token token)
        {

            BaseService service = new Obvetro.Workflow.AppService.BaseService(token);
            // A cache hit skips the disk scan completely; the hit is returned through an "as"
            // cast, so a cached object of another type comes back as null.
            var result = service.GetCachedObject(CacheSettingKey.StyleTemplates);
            if (result == null)
            {
                string base_path = AppDomain.CurrentDomain.BaseDirectory;
                // Order matters: the DataID folder is scanned first, and since later files with
                // the same name are skipped, a DataID-specific template hides the shared one.
                string[] dirs =
                {
                    Path.Combine(base_path, "styletemplates\\" + token.DataID),
                    Path.Combine(base_path, "styletemplates")
                };

                var templateList = new List<StyleTemplate>();
                foreach (var templateDir in dirs)
                {
                    // A missing folder is skipped; if neither exists an empty list is built,
                    // cached and returned.
                    if (Directory.Exists(templateDir))
                    {
                        string[] files = Directory.GetFiles(templateDir, "*.xsl");

                        for (int x = 0; x < files.Length; x++)
                        {
                            var templateFile = files[x];
                            // Duplicates are judged by file name, ignoring case, and any file
                            // whose name contains "_export" is left out. Example:
                            // styletemplates\42\Blue.xsl then styletemplates\blue.xsl keeps only
                            // the first.
                            if (!templateList.Exists(t => t.TemplateFile.Equals(Path.GetFileName(templateFile), StringComparison.OrdinalIgnoreCase)) && !Path.GetFileName(templateFile).Contains("_export"))
                            {
                                StyleTemplate template = new StyleTemplate();

                                FileInfo fileInfo = new FileInfo(templateFile);
                                // Fallback display name from the file name: "Blue_Grid.xsl"
                                // becomes "Blue Grid"; a "Template Name:" header line replaces it.
                                template.TemplateName = fileInfo.Name.Replace("_", " ").Replace(".xsl", "").Replace("_", " ");
                                FileStream fs = fileInfo.OpenRead();
                                StreamReader sr = new StreamReader(fs);
                                // Header lines must begin exactly with their label, with no
                                // leading spaces. Reading stops at the end of the file or at the
                                // first "Preview Image:" line, so name or description lines after
                                // it are never read.
                                while (sr.Peek() >= 0)
                                {
                                    string line = sr.ReadLine();
                                    if (line.StartsWith("Template Name:"))
                                    {
                                        template.TemplateName = line.Replace("Template Name:", "").Trim();
                                    }
                                    if (line.StartsWith("Template Description:"))
                                    {
                                        template.TemplateDescription = line.Replace("Template Description:", "").Trim();
                                    }
                                    if (line.StartsWith("Preview Image:"))
                                    {
                                        template.PreviewImage = line.Replace("Preview Image:", "").Trim();
                                        break;
                                    }

                                }
                                fs.Close();
                                fs.Dispose();
                                // TemplatePath keeps the full path; TemplateFile keeps only the
                                // file name, which is what the duplicate check compares.
                                template.TemplatePath = templateFile;
                                template.TemplateFile = fileInfo.Name;
                                templateList.Add(template);
                            }
                        }
                    }

                }

                // The whole list is cached under the StyleTemplates key, so files added later are
                // not seen while that entry remains.
                service.SetCachedObject(CacheSettingKey.StyleTemplates, templateList);
                return templateList;
            }
            else
            {
                return result as List<StyleTemplate>;
            }
        }
    }

    /// <summary>
    /// Plain public fields with defaults of empty strings, 0 and false; no behaviour is attached
    /// here.
    /// </summary>
    public class Flow
    {
        public string name = "";
        public float proportion = 0;
        public bool colcopy = false;
        public string parent = "";
        public string child = "";
    }
}
