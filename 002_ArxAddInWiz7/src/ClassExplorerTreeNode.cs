/*
 * Builds the nodes of a class explorer tree over the Visual Studio C++ code model. A node is a
 * placeholder (error, no project, loading, base class group, category or unclassified members), a
 * project, or a code element. Each node keeps only the element's kind, its project and its full
 * name, not the element object. getCodeElement resolves the element again on each call: first by
 * full name in the project's code model, and otherwise by walking the class and base ancestors
 * down from the root class through Bases by node text. getProject fills a missing project from the
 * nearest ancestor that has one.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;

namespace ArxAddInWiz7
{
    class ClassExplorerTreeNode : TreeNode
    {
        /// <summary>
        /// Placeholder captions, set by the type-only constructor for the matching node types.
        /// </summary>
        private const string szNoCppProject = "<no C++ project loaded>";
        private const string szLoadingNode = "Loading node, please wait...";
        private const string szBaseClasses = "Base classes";
        private const string szUnclassified = "Unclassified methods";
        private const string szError = "Waiting for Visual Studio...";

        /// <summary>
        /// VCObject nodes stand for code elements and ProjectObjet nodes for projects; the other
        /// values are placeholders built by the type-only constructor.
        /// </summary>
        public enum ClassExplorerTreeNodeType
        {
            Unnamed, NoProject, Error, Expandable, BaseClasses,
            Category, UnclassifiedMembers, VCObject, ProjectObjet
        };

        /// <summary>
        /// Stays 0 for nodes that are not code elements; isRootClass and getCodeElement branch on
        /// it.
        /// </summary>
        private vsCMElement codeEltKind = 0;
        private ClassExplorerTreeNodeType nodeType = ClassExplorerTreeNodeType.Unnamed;
        /// <summary>
        /// Element nodes whose ProjectItem is null leave this null, and getProject then takes the
        /// project from an ancestor.
        /// </summary>
        private Project project = null;
        /// <summary>
        /// Key used to look the element up again in the code model; empty for placeholder nodes.
        /// </summary>
        private string fullName = "";

        private ClassExplorerTreeNode() {}
        
        /// <summary>
        /// Unnamed, VCObject and ProjectObjet are not handled by the switch, so those nodes keep
        /// empty text and image index 0 from the base call.
        /// </summary>
        public ClassExplorerTreeNode(ClassExplorerTreeNodeType type) : base("", 0, 0)
        {
            codeEltKind = 0;
            project = null;
            
            switch (type)
            {
            case ClassExplorerTreeNodeType.Error:
                Text = szError;
                ImageIndex = ClassExplorerCtrl.errorIndex;
                break;
            case ClassExplorerTreeNodeType.NoProject:
                Text = szNoCppProject;
                ImageIndex = ClassExplorerCtrl.errorIndex;
                break;
            case ClassExplorerTreeNodeType.Expandable:
                Text = szLoadingNode;
                ImageIndex = ClassExplorerCtrl.expandableIndex;
                break;
            case ClassExplorerTreeNodeType.BaseClasses:
                Text = szBaseClasses;
                ImageIndex = ClassExplorerCtrl.baseIndex;
                break;
            case ClassExplorerTreeNodeType.UnclassifiedMembers:
                Text = szUnclassified;
                ImageIndex = ClassExplorerCtrl.methodGroup;
                break;
            case ClassExplorerTreeNodeType.Category:
                Text = "";
                ImageIndex = ClassExplorerCtrl.methodGroup;
                break;
            }
            
            // The selected image copies the normal one, so the icon does not change when the node
            // is selected.
            SelectedImageIndex = ImageIndex;
            
            nodeType = type;
        }
        
        public ClassExplorerTreeNode(Project prj) : base(prj.Name, ClassExplorerCtrl.projectIndex, ClassExplorerCtrl.projectIndex)
        {
            codeEltKind = 0;
            nodeType = ClassExplorerTreeNodeType.ProjectObjet;
            project = prj;
            fullName = prj.FullName;
        }

        /// <summary>
        /// Every element node starts with the class icon and elt.Name; only functions get new text,
        /// a prototype built by CodeElementName.
        /// </summary>
        public ClassExplorerTreeNode(CodeElement elt) : base(elt.Name, ClassExplorerCtrl.classIndex, ClassExplorerCtrl.classIndex)
        {
            codeEltKind = elt.Kind;
            nodeType = ClassExplorerTreeNodeType.VCObject;
            switch (codeEltKind)
            {
            case vsCMElement.vsCMElementFunction :
                Text = CodeElementName((VCCodeElement)elt);
                break;
            case vsCMElement.vsCMElementClass:
            default:
                break;
            case vsCMElement.vsCMElementVCBase:
                break;
            }
            if (elt.ProjectItem != null)
                project = elt.ProjectItem.ContainingProject;
            fullName = elt.FullName;
        }

        public vsCMElement getCodeElementKind()
        {
            return codeEltKind;
        }

        public ClassExplorerTreeNodeType getNodeType()
        {
            return nodeType;
        }

        /// <summary>
        /// Climbs from this node towards the root and caches the first project it finds, so later
        /// calls return at once; returns null if no node on the path has a project.
        /// </summary>
        public Project getProject()
        {
            if (project == null)
            {
                for (ClassExplorerTreeNode parent = this; parent != null; parent = (ClassExplorerTreeNode)parent.Parent)
                    if (parent.project != null)
                    {
                        project = parent.project;
                        break;
                    }
            }

            return project;
        }

        /// <summary>
        /// Non-element nodes get null, and any exception from the code model, such as a null
        /// project, is swallowed and also gives null.
        /// </summary>
        public CodeElement getCodeElement()
        {
            try
            {
                if (nodeType != ClassExplorerTreeNodeType.VCObject)
                    return null;
                // When the lookup by full name finds a type, it is returned directly; a null
                // result falls through to the search through the tree.
                CodeType codeType = getProject().CodeModel.CodeTypeFromFullName(fullName);
                if (codeType != null)
                    return (CodeElement)codeType;
                // A root class that is not found is gone: looking it up from itself would not end
                if (isRootClass())
                    return null;

                // Close to unbearable, however this method has been generalized for base classes
                ArrayList parentList = new ArrayList();
                // Collects the captions of every class and base node from here up to the root, so
                // after Reverse the root comes first, e.g. Root, BaseA, BaseB.
                for (ClassExplorerTreeNode node = this; node != null; node = (ClassExplorerTreeNode)node.Parent)
                    if (node.getCodeElementKind() == vsCMElement.vsCMElementClass || node.getCodeElementKind() == vsCMElement.vsCMElementVCBase)
                        parentList.Add(node.Text);
                parentList.Reverse();
                VCCodeClass parent = (VCCodeClass)getRootClass();
                // Index 0 is the root itself, already resolved by getRootClass; each later name
                // picks a base of the current class and moves on to that base's class.
                for (int i = 1; i < parentList.Count; i++)
                {
                    VCCodeBase baseClass = (VCCodeBase)parent.Bases.Item(parentList[i]);
                    parent = (VCCodeClass)baseClass.Class;
                }

                // For class and base nodes, the class reached by the walk is the wanted element.
                if (codeEltKind == vsCMElement.vsCMElementClass || codeEltKind == vsCMElement.vsCMElementVCBase)
                    return parent;
                // For members, children must match in kind and full name and also in displayed
                // text, so overloads that share a full name are told apart by their prototypes.
                VCCodeElements children = (VCCodeElements)parent.Children;
                foreach (CodeElement elt in children)
                {
                    if (elt.Kind == codeEltKind && elt.FullName == fullName)
                    {
                        string eltName = CodeElementName((VCCodeElement)elt);
                        if (eltName == Text)
                            return elt;
                    }
                }
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Only nodes built from a class element count as roots; base nodes carry the VCBase kind
        /// instead.
        /// </summary>
        public bool isRootClass()
        {
            return codeEltKind == vsCMElement.vsCMElementClass;
        }

        /// <summary>
        /// Resolves the nearest node built from a class, starting with this node itself; gives null
        /// if there is none or if that class can no longer be found.
        /// </summary>
        public CodeElement getRootClass()
        {
            for (ClassExplorerTreeNode parentNode = this; parentNode != null; parentNode = (ClassExplorerTreeNode)parentNode.Parent)
                if (parentNode.isRootClass())
                    return parentNode.getCodeElement();
            return null;
        }
        
        /// <summary>
        /// Display name for a node. Constructors, destructors and names containing
        /// ACRX_DECLARE_MEMBERS get a prototype without a return type. Other functions also show
        /// their return type. If reading the prototype fails, the plain name is used.
        /// </summary>
        private string CodeElementName(VCCodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementFunction:
                    // A function-kind element that is not a VCCodeFunction shows its plain name.
                    VCCodeFunction codeFct = codeElement as VCCodeFunction;
                    if (codeFct != null)
                    {
                        try
                        {
                            if (codeFct.FunctionKind == vsCMFunction.vsCMFunctionConstructor ||
                                codeFct.FunctionKind == vsCMFunction.vsCMFunctionDestructor ||
                                codeFct.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1)
                            {
                                return codeFct.get_Prototype((int)vsCMPrototype.vsCMPrototypeParamTypes);
                            }
                            else
                            {
                                return codeFct.get_Prototype(
                                    (int)vsCMPrototype.vsCMPrototypeParamTypes | (int)vsCMPrototype.vsCMPrototypeType);
                            }
                        }
                        catch 
                        {
                            System.Diagnostics.Trace.WriteLine("Exception: CodeElementName");
                        }
                        return codeFct.Name;
                    }
                    else
                        return codeElement.Name;
                default:
                    return codeElement.Name;
            }
        }
    }
}
