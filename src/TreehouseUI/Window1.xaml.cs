/*
 * Builds the main window of an assembly-hierarchy editor. At construction it picks a UI language
 * and merges the matching string dictionary, reads settings and imports any assemblies named on
 * the command line; when SWUtils reports no installation it also disables export and checks out a
 * stand-alone licence. Once the native window exists it scans the template directories, starts an
 * empty document and binds the New, Open, Save, Export and Print commands. Save, open and export
 * all act on the tree held by visualTreeViewer. Export validates destinations, templates and
 * backups on the UI thread, then runs SWDocumentExporter on a BackgroundWorker and reports back
 * through the static ExportMessage.
 */
namespace TreehouseUI
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Documents;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;

    using TreehouseFileInterface;
    using TreehouseModel;
    using System.Windows.Media.Effects;

    #endregion Using Directives

    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        #region Constructors

        /// <summary>
        /// Runs once, before any Window1 instance exists, so ExportCommand is ready by the time
        /// InitializeTreehouseWindowPost binds it to the window.
        /// </summary>
        static Window1()
        {
            // Ctrl+E is attached to the command itself, so the shortcut works anywhere a
            // CommandBinding for ExportCommand is in scope, which here is the whole window.
            InputGestureCollection exportGestures = new InputGestureCollection();
            exportGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            ExportCommand = new RoutedUICommand("Export", "Export", typeof(Window1), exportGestures);
        }

        /// <summary>
        /// Order matters here. InitLang runs first so the language dictionary is merged before the
        /// XAML content is built and before any FindResource lookup below. InitializeComponent must
        /// precede InitializeTreehouseWindowPre because that method uses visualTreeViewer.
        /// </summary>
        public Window1()
        {
            // Filled by RegistryUtils.GetRegistryValue and read only on the branch where
            // SWUtils.IsSWInstalled returns false.
            bool installed;

            InitLang();

            InitializeComponent();
            InitializeTreehouseWindowPre();

            // Any .sldasm or .asm path passed on the command line is imported at startup; both are
            // compared in lower case.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // For example "C:\d\Top.SLDASM" gives ".SLDASM", which lower-cases to ".sldasm"
                // and is imported into the tree; the executable's own path, which
                // GetCommandLineArgs lists first, does not match either extension.
                string extension = System.IO.Path.GetExtension(arg);
                if (extension.ToLower() == ".sldasm" || extension.ToLower() == ".asm")
                {
                    visualTreeViewer.ImportDoc(arg);
                }
            }

            // Without an installation, export is disabled and its tooltip explains why,
            // registration is checked in the registry, and a licence is checked out; InitLicensing
            // shuts the application down if that checkout fails.
            if (!SWUtils.IsSWInstalled())
            {
                toolbar.export.IsEnabled = false;
                toolbar.export.ToolTip = "SOLIDWORKS is not available for exporting structure.";

                // A false result shows RegistrationMainWindow modally, which holds up the rest of
                // construction until that dialog closes.
                RegistryUtils.GetRegistryValue("IsProductRegistered", out installed);

                if (!installed)
                {
                    RegistrationMainWindow tMainWindow = new RegistrationMainWindow();
                    tMainWindow.ShowDialog();
                }

                // A stand-alone instance needs its own licence.
                InitLicensing();
            }
        }

        /// <summary>
        /// Runs after the constructor, once the native window handle exists; template scanning, the
        /// first document, command bindings and the Loaded hook are all set up from here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            InitializeTreehouseWindowPost();
        }

        #endregion

        #region Events

        /// <summary>
        /// Handles the picker's Loaded event, which is hooked in InitializeTreehouseWindowPost; it
        /// only warns and changes nothing. An empty directory list is reported first with its own
        /// message. Otherwise a message appears only when the part, assembly and drawing lists are
        /// all empty.
        /// </summary>
        private void templatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            // True as soon as any one of the three template lists holds an entry.
            bool templatesFound = visualTreeViewer.TemplatePicker.PartTemplates.Count > 0 ||
                visualTreeViewer.TemplatePicker.AssemblyTemplates.Count > 0 ||
                visualTreeViewer.TemplatePicker.DrawingTemplates.Count > 0;

            if (settings.TemplateDirectories.Count == 0)
            {
                System.Windows.MessageBox.Show((string)Application.Current.FindResource("No template directories were found. Please ensure SOLIDWORKS is installed and has run at least once. To specify template directories manually, go to Treehouse Options."),
                    (string)Application.Current.FindResource("Templates not found"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }
            else if (!templatesFound)
            {
                System.Windows.MessageBox.Show((string)Application.Current.FindResource("No templates were found in the template directories specified. Please make sure a directory that contains SOLIDWORKS templates is specified in the Treehouse settings dialog."),
                    (string)Application.Current.FindResource("Templates not found"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }
        }

        /// <summary>
        /// Called from the constructor right after InitializeComponent. Loads the settings object
        /// that the rest of the class reads, and gives the viewer and its template picker a back
        /// reference to this window.
        /// </summary>
        private void InitializeTreehouseWindowPre()
        {
            settings = AppSettings.ReadSettings();

            // This incremented count is what InitializeTreehouseWindowPost and ShowNextStepMessage
            // compare with ShowBubblesForNRuns, so the quick-help bubbles stop after the first few
            // runs.
            settings.NumberOfApplicationRuns++;

            visualTreeViewer.ParentWindow = this;
            visualTreeViewer.TemplatePicker.ParentWindow = this;
        }

        /// <summary>
        /// Joins the install home, the language folder chosen by InitLang and the help file name;
        /// for example, _resource_lang "german" gives SolidWorksHome +
        /// "\lang\german\treehouse.chm".
        /// </summary>
        public string TreehouseHelpFile()
        {
            return TreehouseFileInterface.SolidWorksPath.SolidWorksHome + "\\lang\\" + _resource_lang + "\\treehouse.chm";
        }

        private void InitializeTreehouseWindowPost()
        {
            // The warning handler reads the template lists that UpdateTemplateList fills on the
            // next line, so the check sees the scanned templates once the picker loads.
            visualTreeViewer.templatePicker.Loaded += new RoutedEventHandler(templatePicker_Loaded);
            // Must run before StartNewDocument, which iterates templates; that field stays null
            // until this call assigns it.
            UpdateTemplateList();

            // The assembly bubble is shown only when quick help is on, at least one assembly
            // template exists, fewer than ShowBubblesForNRuns runs have been counted and no file
            // is queued to load. For example, a count of 3 after this run's increment shows it; a
            // count of 4 does not.
            if (settings.ShowQuickHelp && visualTreeViewer.TemplatePicker.AssemblyTemplates.Count > 0 && settings.NumberOfApplicationRuns < ShowBubblesForNRuns && FilenameToLoadOnRun == "")
                AssemblyBubble.Visibility = Visibility.Visible;

            // Gives the window an untitled, empty tree at zoom 1 before any command can run.
            StartNewDocument();

            visualTreeViewer.TreeSelectionChanged += new EventHandler(this.TreeSelectionChanged);

            toolbar.ParentWindow = this;

            // Each binding is added to the window, so routed commands raised from menus, the
            // toolbar or key gestures anywhere inside it reach these handlers.
            CommandBinding saveCommandBinding = new CommandBinding(ApplicationCommands.Save);
            saveCommandBinding.Executed += SaveCommandHandler;
            this.CommandBindings.Add(saveCommandBinding);
            CommandBinding newCommandBinding = new CommandBinding(ApplicationCommands.New);
            newCommandBinding.Executed += NewCommandHandler;
            this.CommandBindings.Add(newCommandBinding);
            CommandBinding openCommandBinding = new CommandBinding(ApplicationCommands.Open);
            openCommandBinding.Executed += OpenCommandHandler;
            this.CommandBindings.Add(openCommandBinding);
            CommandBinding exportCommandBinding = new CommandBinding(ExportCommand);
            exportCommandBinding.Executed += ExportCommandHandler;
            this.CommandBindings.Add(exportCommandBinding);
            CommandBinding printCommandBinding = new CommandBinding(ApplicationCommands.Print);
            printCommandBinding.Executed += PrintCommandHandler;
            this.CommandBindings.Add(printCommandBinding);

            // Glass is applied on Loaded instead of here, and WinLoaded also installs the hook
            // that re-applies it when composition changes.
            this.Loaded += WinLoaded;

            // Set as the last step, so Window1.Instance only returns a window whose set-up has
            // finished.
            instance = this;
        }

        /// <summary>
        /// Any value other than 1 lets the current culture choose the language; 1 forces the
        /// English defaults set at the top of InitLang.
        /// </summary>
        private int useEnglish = 0;

        /// <summary>
        /// Maps the current culture's three-letter ISO language name to a resource folder and a
        /// culture tag; for example "deu" gives "german" and "de-DE", and an unlisted language
        /// falls back to "english" and "en-US". Both thread cultures are then set and
        /// lang/&lt;folder&gt;/TreehouseStringDictionary.xaml is merged. It returns false if the
        /// dictionary cannot load; in that case the static Resource_lang is not updated, while
        /// _resource_lang still holds the chosen folder.
        /// </summary>
        private bool InitLang()
        {
            string culture = "en-US";
            _resource_lang = "english";//default

            if (useEnglish != 1)
            {
                string languageName = System.Globalization.CultureInfo.CurrentCulture.ThreeLetterISOLanguageName;
                string windowsLanguageName =  System.Globalization.CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;

                switch (languageName)
                {
                    case "jpn":
                        _resource_lang = "japanese";
                        culture = "ja-JP";
                        break;
                    case "fra":
                        _resource_lang = "french";
                        culture = "fr-FR";
                        break;
                    case "pol":
                        _resource_lang = "polish";
                        culture = "pl-PL";
                        break;
                    case "ces":
                        _resource_lang = "czech";
                        culture = "cs-CZ";
                        break;
                    case "deu":
                        _resource_lang = "german";
                        culture = "de-DE";
                        break;
                    case "spa":
                        _resource_lang = "spanish";
                        culture = "es-ES";
                        break;
                    case "ita":
                        _resource_lang = "italian";
                        culture = "it-IT";
                        break;
                    case "rus":
                        _resource_lang = "russian";
                        culture = "ru-RU";
                        break;
                    case "zho":
                        // Chinese is split by the Windows three-letter name: CHS selects the
                        // simplified folder and CHT the traditional one. Any other Chinese variant
                        // keeps the English defaults set at the top of the method.
                        switch (windowsLanguageName)
                        {
                            case "CHS":
                                _resource_lang = "chinese-simplified";
                                culture = "zh-CN";
                                break;
                            case "CHT":
                                _resource_lang = "chinese";
                                culture = "zh-TW";
                                break;
                            default:
                                break;
                        }
                        break;
                    case "kor":
                        _resource_lang = "korean";
                        culture = "ko-KR";
                        break;
                    case "por":
                        _resource_lang = "portuguese-brazilian";
                        culture = "pt-BR";
                        break;
                    case "tur":
                        _resource_lang = "turkish";
                        culture = "tr-TR";
                        break;
                    default:
                        _resource_lang = "english";
                        culture = "en-US";
                        break;
                }
            }

            // The UI culture is set to the same object, so formatting and resource lookup follow
            // one language.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                // Keys used throughout this class are English sentences looked up with
                // FindResource, which throws when a key is absent; merging the dictionary into the
                // application resources makes those keys resolve for every window.
                ResourceDictionary dict = new ResourceDictionary();
                dict.Source = new Uri("pack://application:,,,/lang/" + _resource_lang + "/TreehouseStringDictionary.xaml");
                Application.Current.Resources.MergedDictionaries.Add(dict);
            }
            catch (Exception)
            {
                return false;
            }
            // The static copy is published only after the dictionary has loaded successfully.
            Resource_lang = _resource_lang;
            return true;
        }

        /// <summary>
        /// The public field and the read-only Settings property expose the same object; both are
        /// used interchangeably in this class.
        /// </summary>
        public AppSettings settings;
        public AppSettings Settings
        {
            get
            {
                return settings;
            }
        }

        /// <summary>
        /// Rebuilds the template list from scratch by a breadth-first scan of every folder under
        /// each configured template directory, then hands the list to the picker. Because a new
        /// DocumentTemplateList is created on every call, any per-template instance counts are lost
        /// on a rescan.
        /// </summary>
        public void UpdateTemplateList()
        {
            templates = new DocumentTemplateList();

            List<string> directories = new List<string>(settings.TemplateDirectories);

            Queue<string> dirQueue = new Queue<string>();

            foreach (string str in directories)
                dirQueue.Enqueue(str);

            // Subfolders are queued behind the current level, so the whole tree under each
            // configured directory is visited; a configured path that does not exist is simply
            // skipped.
            while (dirQueue.Count > 0)
            {
                string currDir = dirQueue.Dequeue();
                if (!Directory.Exists(currDir))
                    continue;

                string[] subDirs;
                try
                {
                    subDirs = Directory.GetDirectories(currDir);
                }
                catch (Exception)
                {
                    // When a folder's subfolders cannot be listed, that folder's files are skipped
                    // too, since the continue jumps past the file listing.
                    continue;
                }
                foreach (string str in subDirs)
                    dirQueue.Enqueue(str);

                string[] names;
                try
                {
                    names = Directory.GetFiles(currDir);
                }
                catch (Exception)
                {
                    continue;
                }
                for (int i = 0; i < names.Length; ++i)
                {
                    // The extension is lower-cased first, so "Part.PRTDOT" matches as well as
                    // "part.prtdot".
                    string ext = Path.GetExtension(names[i]).ToLower();
                    if (ext == ".prtdot" || ext == ".asmdot" || ext == ".drwdot")
                    {
                        List<UnparsedCustomProperty> arr = null;
                        SWDefaultProperties defaultProperties = null;
                        try
                        {
                            // Both property reads must succeed; on any exception the message is
                            // shown, this file is skipped and the scan continues with the next
                            // file.
                            arr = SWPropertiesGetter.GetDocumentCustomProperties(names[i]);
                            defaultProperties = SWPropertiesGetter.GetDocumentDefaultProperties(names[i]);
                        }
                        catch (Exception vex)
                        {
                            MessageBox.Show(vex.Message);
                            continue;
                        }

                        //prevent dupes
                        bool isDupe = false;
                        // The duplicate check compares exact, case-sensitive paths. For example,
                        // listing a parent folder and one of its subfolders both as template
                        // directories reaches each file in the subfolder twice, and the second
                        // visit is dropped here.
                        foreach (DocumentTemplate dt in templates)
                        {
                            if (dt.TemplatePath == names[i])
                            {
                                isDupe = true;
                                break;
                            }
                        }

                        if (!isDupe)
                            templates.Add(new DocumentTemplate(names[i], arr, defaultProperties));
                    }
                }
            }
            // The picker receives the complete list once, after the scan ends.
            visualTreeViewer.TemplatePicker.SetTemplates(templates);
        }

        /// <summary>
        /// Shared by startup, the New menu item and the New command. If the user cancels the save
        /// prompt, the current document is left as it was.
        /// </summary>
        private void StartNewDocument()
        {
            if (!visualTreeViewer.CheckIfOkayToCloseAndSaveChanges((string)Application.Current.FindResource("Save assembly hierarchy before starting a new document?")))
                return;

            // An empty openFile marks the document as untitled, which makes SaveStructure ask for
            // a file name.
            openFile = "";
            SetTitleFromFilename((string)Application.Current.FindResource("Untitled"));

            // Each template's instance counter goes back to zero, so counting restarts for the new
            // tree.
            foreach (DocumentTemplate dt in templates)
                dt.NumberOfTemplateInstances = 0;

            visualTreeViewer.MyVisualTree.ClearTree(true, true);
            // Zoom goes back to 1; the drag adorner scale computed as 1 / Zoom depends on this
            // value.
            visualTreeViewer.visualTree.Zoom = 1;
            visualTreeViewer.ClearAllSelections(true);
            visualTreeViewer.FirstDrawerClicked = false;
        }

        #endregion

        #region Event Handling Callbacks

        private void New_Click(object sender, RoutedEventArgs e)
        {
            StartNewDocument();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only arms the drag; ListBoxItemDragMove starts it on the next mouse move while the flag
        /// is set.
        /// </summary>
        private void ListBoxItemDragBegin(object sender, MouseButtonEventArgs e)
        {
            dragging = true;
            base.OnPreviewMouseDown(e);
        }

        /// <summary>
        /// Starts a template drag only when it is armed, the sender is a ListBox with a selected
        /// item, and the pointer is over a Border named DocumentTemplateBorder. In every other case
        /// the move is passed on unchanged.
        /// </summary>
        private void ListBoxItemDragMove(object sender, MouseEventArgs e)
        {
            if (!dragging || !(sender is ListBox))
            {
                base.OnPreviewMouseMove(e);
                return;
            }

            ListBox listbox = sender as ListBox;
            if (listbox.SelectedItem == null)
            {
                base.OnPreviewMouseMove(e);
                return;
            }

            DataObject drag = new DataObject();

            FrameworkElement dragFrom = e.OriginalSource as FrameworkElement;

            // Check the visual tree first (determines whether the content image
            // is part of this drag):
            FrameworkElement dragRep = GetChildOfTypeWithName(dragFrom, typeof(Border), "DocumentTemplateBorder") as FrameworkElement;

            // Element is external, so check whether the underlying small/large
            // image is part of this drag:
            if (dragRep == null)
            {
                dragRep = GetAncestorOfTypeWithName(dragFrom, typeof(Border), "DocumentTemplateBorder") as FrameworkElement;
            }

            if (dragRep == null)
            {
                base.OnPreviewMouseMove(e);
                return;
            }

            // The DataObject carries the selected DocumentTemplate, stored under its type name, so
            // drop targets can fetch it by that type.
            drag.SetData((listbox.SelectedItem as DocumentTemplate));
            // The window's content is used as the drag scope, so the adorner can follow the
            // pointer over the whole window; the call blocks until the drop or cancel.
            StartDragInProcAdorner(
                sender,
                e,
                Application.Current.MainWindow.Content as FrameworkElement,
                dragRep,
                false,
                drag,
                DragDropEffects.Copy,
                new Point(-1, -1),
                1.0);

            // Cleared after the drag, so another drag needs a fresh mouse-down.
            dragging = false;
            base.OnPreviewMouseMove(e);
        }

        private void ListBoxItemMouseUp(object sender, MouseButtonEventArgs e)
        {
            dragging = false;
            base.OnPreviewMouseUp(e);
        }

        /// <summary>
        /// The element whose adorner layer shows the drag image and whose drag events are hooked;
        /// both start methods set it, and StopDragAdorner reads it.
        /// </summary>
        public FrameworkElement DragScope
        {
            get
            {
                return _dragScope;
            }
            set
            {
                _dragScope = value;
            }
        }

        /// <summary>
        /// True while a drag adorner is shown; both start methods check it, so only one drag
        /// adorner exists at a time.
        /// </summary>
        public bool IsDragging
        {
            get
            {
                return isDragging;
            }
            set
            {
                isDragging = value;
            }
        }

        #endregion

        #region Treehouse Actions - DragDrop Code, including adorner & autoscroll
        #endregion

        #region Helpers

        #region Custom Tree & Listbox Hitbox Methods

        /// <summary>
        /// Depth-first search down the visual tree, testing elt itself first. An element matches
        /// only when its runtime type equals type exactly, so subclasses do not count, and its Name
        /// equals name. The cast assumes type derives from FrameworkElement. Returns null when
        /// nothing in the subtree matches.
        /// </summary>
        private DependencyObject GetChildOfTypeWithName(DependencyObject elt, Type type, string name)
        {
            if (elt == null)
                return null;
            if (elt.GetType() == type && ((FrameworkElement)elt).Name.Equals(name))
                return elt;
            for (int nChild = 0; nChild < VisualTreeHelper.GetChildrenCount(elt); ++nChild)
            {
                DependencyObject ret;
                DependencyObject depObj = VisualTreeHelper.GetChild(elt, nChild);
                ret = GetChildOfTypeWithName(depObj, type, name);
                if (ret != null && ret.GetType() == type && ((FrameworkElement)ret).Name.Equals(name))
                    return ret;
            }
            return null;
        }

        /// <summary>
        /// Walks up through VisualTreeHelper.GetParent, testing elt itself first, until a match is
        /// found; reaching the root gives a null parent, which ends the walk with null.
        /// </summary>
        private DependencyObject GetAncestorOfTypeWithName(DependencyObject elt, Type type, string name)
        {
            if (elt == null)
                return null;
            if (elt.GetType() == type && ((FrameworkElement)elt).Name.Equals(name))
                return elt;
            return GetAncestorOfTypeWithName(VisualTreeHelper.GetParent(elt), type, name);
        }
        #endregion

        #region Drag and Drop Handling, including auto scroll code

        /// <summary>
        /// Drag started by this window. It hooks feedback and drag handlers, adds the adorner, then
        /// calls DragDrop.DoDragDrop, which blocks until the drag ends, and afterwards restores
        /// AllowDrop and removes the adorner and every handler it added. Throws
        /// ApplicationException when a drag adorner is already showing.
        /// </summary>
        public void StartDragInProcAdorner(object sender, MouseEventArgs e, FrameworkElement dragScope, FrameworkElement theRep,
            bool orphanedRep, DataObject data, DragDropEffects effects, Point centerOn, double opacity)
        {
            // Start the drag is nobody else is already doing it:
            if (IsDragging)
                throw new ApplicationException((string)Application.Current.FindResource("You can only drag one item!"));

            DragScope = dragScope;

            // A local variable is enough to hold the old AllowDrop, because this method does not
            // return until the drag has ended.
            bool previousDrop = DragScope.AllowDrop;
            DragScope.AllowDrop = true;

            // The feedback handler on the source switches off the default drag cursors, leaving
            // the adorner as the visual cue.
            GiveFeedbackEventHandler feedbackHandler = new GiveFeedbackEventHandler(DragSource_GiveFeedback);
            (sender as FrameworkElement).GiveFeedback += feedbackHandler;

            DragEventHandler dragOverHandler = new DragEventHandler(Window1_DragOver);
            DragScope.PreviewDragOver += dragOverHandler;

            DragEventHandler dragLeaveHandler = new DragEventHandler(DragScope_DragLeave);
            DragScope.DragLeave += dragLeaveHandler;

            QueryContinueDragEventHandler quitHandler = new QueryContinueDragEventHandler(DragScope_QueryContinueDrag);
            DragScope.QueryContinueDrag += quitHandler;

            // Add the adorner:
            adorner = new DragAdorner(DragScope, theRep, orphanedRep, opacity, centerOn, 1 / visualTreeViewer.visualTree.Zoom);
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(DragScope);
            layer.Add(adorner);

            IsDragging = true;
            dragHasLeftScope = false;
            // weStartedDrag true tells StopDragAdorner, OnPreviewDrop and DragScope_DragLeave to
            // leave clean-up to this method.
            weStartedDrag = true;

            // This call does not return until the drag has ended:
            DragDrop.DoDragDrop(sender as DependencyObject, data, effects);

            DragScope.AllowDrop = previousDrop;

            // Remove the adorner:
            layer.Remove(adorner);
            adorner = null;

            // Remove the handlers:
            (sender as FrameworkElement).GiveFeedback -= feedbackHandler;
            DragScope.DragLeave -= dragLeaveHandler;
            DragScope.QueryContinueDrag -= quitHandler;
            DragScope.PreviewDragOver -= dragOverHandler;

            IsDragging = false;
        }

        /// <summary>
        /// Variant for a drag that is already under way from another source. It shows the adorner
        /// and hooks the drag-over, leave and query handlers, then returns at once. The state stays
        /// in fields until StopDragAdorner undoes it. If an adorner is already showing, the call
        /// does nothing.
        /// </summary>
        public void StartDragAdorner(object sender, FrameworkElement dragScope, FrameworkElement theRep, double opacity)
        {
            if (IsDragging)
                return;

            DragScope = dragScope;

            // Kept in a field rather than a local, because StopDragAdorner restores it later from
            // a separate call.
            _previousDrop = DragScope.AllowDrop;
            DragScope.AllowDrop = true;

            DragEventHandler dragOverHandler = new DragEventHandler(Window1_DragOver);
            DragScope.PreviewDragOver += dragOverHandler;

            DragEventHandler dragLeaveHandler = new DragEventHandler(DragScope_DragLeave);
            DragScope.DragLeave += dragLeaveHandler;

            QueryContinueDragEventHandler quitHandler = new QueryContinueDragEventHandler(DragScope_QueryContinueDrag);
            DragScope.QueryContinueDrag += quitHandler;

            // Add the adorner:
            adorner = new DragAdorner(DragScope, theRep, true, opacity, new Point(-1, -1), 1 / visualTreeViewer.visualTree.Zoom);
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(DragScope);
            layer.Add(adorner);

            IsDragging = true;
            dragHasLeftScope = false;
            weStartedDrag = false;
        }

        /// <summary>
        /// Undoes StartDragAdorner. It does nothing when no adorner is shown, or when the drag
        /// belongs to StartDragInProcAdorner, which cleans up after itself.
        /// </summary>
        public void StopDragAdorner()
        {
            if (!IsDragging || weStartedDrag)
                return;

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(DragScope);

            DragScope.AllowDrop = _previousDrop;

            layer.Remove(adorner);
            adorner = null;

            // Removing newly created delegates works because delegate equality compares target and
            // method, so these match the handlers added in StartDragAdorner.
            DragScope.DragLeave -= new DragEventHandler(DragScope_DragLeave);
            DragScope.QueryContinueDrag -= new QueryContinueDragEventHandler(DragScope_QueryContinueDrag);
            DragScope.PreviewDragOver -= new DragEventHandler(Window1_DragOver);

            IsDragging = false;
        }

        /// <summary>
        /// A drop anywhere in the window removes an externally started adorner before normal drop
        /// routing continues.
        /// </summary>
        protected override void OnPreviewDrop(DragEventArgs e)
        {
            if (IsDragging && !weStartedDrag)
                StopDragAdorner();

            base.OnPreviewDrop(e);
        }

        private void DragSource_GiveFeedback(Object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = false;
            e.Handled = true;
        }

        /// <summary>
        /// Once DragScope_DragLeave has found the pointer outside the scope's content, the next
        /// query cancels the drag; otherwise the default action stands.
        /// </summary>
        private void DragScope_QueryContinueDrag(Object sender, QueryContinueDragEventArgs e)
        {
            if (dragHasLeftScope)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only a DragLeave raised by the scope itself, not by a child, with the pointer outside
        /// the scope's content bounds marks the drag as having left.
        /// </summary>
        private void DragScope_DragLeave(Object sender, DragEventArgs e)
        {
            if (e.OriginalSource == DragScope)
            {
                Point p = e.GetPosition(DragScope);
                Rect r = VisualTreeHelper.GetContentBounds(DragScope);
                if (!r.Contains(p))
                {
                    dragHasLeftScope = true;
                    e.Handled = true;
                }
            }

            // An externally started adorner is removed on any DragLeave that reaches this handler,
            // including leaves that bubble up from children.
            if (!weStartedDrag)
                StopDragAdorner();
        }

        /// <summary>
        /// Handles PreviewDragOver on the scope: the adorner is moved to the pointer in scope
        /// coordinates, then the tree auto-scrolls if the pointer is near an edge.
        /// </summary>
        private void Window1_DragOver(object sender, DragEventArgs args)
        {
            if (adorner != null)
            {
                adorner.X = args.GetPosition(DragScope).X;
                adorner.Y = args.GetPosition(DragScope).Y;

                AutoScrolling(args);
            }
        }

        /// <summary>
        /// Pans the tree while a drag pointer is near the viewer's edge. Four zones are tested in
        /// order: left (within 120 px of the viewer's left), right (at or past 95% of its width),
        /// bottom (at or past 95% of its height) and top (within 100 px). At most one zone acts per
        /// event. Nothing happens while the tree has no root.
        /// </summary>
        private void AutoScrolling(DragEventArgs args)
        {
            if (visualTreeViewer.visualTree.Root == null)
                return;

            Point pointOnVisualTreeViewer = args.GetPosition(visualTreeViewer);
            int count = 0;

            Point pointOnVisualTree = args.GetPosition(visualTreeViewer.visualTree);

            if (pointOnVisualTreeViewer.X <= 120 && pointOnVisualTree.X > 0.0)  // auto scroll when mouse is on left of the control.
            {
                // The step count grows with the distance to the tree's left edge, measured in
                // halves of the root box width. For example, a root width of 200 and a tree X of
                // 500 give i = 5, so count runs 0 to 5: six pans of 100 each.
                for (double i = pointOnVisualTree.X * 2 / visualTreeViewer.visualTree.Root.VisualNode.ActualWidth; count <= i; count++)
                {
                    // The logic here is that whenever
                    // the drag mouse is over the visual tree viewer, take the visual tree and scroll it
                    // by half the width of the root box. When the width increases, the scrolling speed is increased, but
                    // that's not a big problem.
                    visualTreeViewer.StartPan(pointOnVisualTreeViewer);
                    // Each step moves the pan point by half the root box's width, between a
                    // StartPan and Pan pair.
                    pointOnVisualTreeViewer.X += visualTreeViewer.visualTree.Root.VisualNode.ActualWidth / 2;
                    visualTreeViewer.Pan(pointOnVisualTreeViewer);

                    pointOnVisualTree = args.GetPosition(visualTreeViewer.visualTree);
                }
            }
            else if (pointOnVisualTreeViewer.X >= visualTreeViewer.ActualWidth * 0.95)  // auto scroll when mouse is on right of the control.
            {
                // Same deal as auto scrolling on the left (see comments above).
                for (double i = (visualTreeViewer.visualTree.ActualWidth - pointOnVisualTree.X) * 2 / visualTreeViewer.visualTree.Root.VisualNode.ActualWidth; count <= i; count++)
                {
                    visualTreeViewer.StartPan(pointOnVisualTreeViewer);
                    pointOnVisualTreeViewer.X -= visualTreeViewer.visualTree.Root.VisualNode.ActualWidth / 2;
                    visualTreeViewer.Pan(pointOnVisualTreeViewer);

                    pointOnVisualTree = args.GetPosition(visualTreeViewer.visualTree);
                }
            }
            else if (pointOnVisualTree.Y > 0.0 && pointOnVisualTreeViewer.Y >= visualTreeViewer.ActualHeight * 0.95) // auto scroll when mouse is on buttom of the control.
            {
                // The vertical zones repeat the same scheme, using the root box's height in place
                // of its width.
                for (double i = (visualTreeViewer.visualTree.ActualHeight - pointOnVisualTree.Y) * 2 / visualTreeViewer.visualTree.Root.VisualNode.ActualHeight; count <= i; count++)
                {
                    visualTreeViewer.StartPan(pointOnVisualTreeViewer);
                    pointOnVisualTreeViewer.Y -= visualTreeViewer.visualTree.Root.VisualNode.ActualHeight / 2;
                    visualTreeViewer.Pan(pointOnVisualTreeViewer);

                    pointOnVisualTree = args.GetPosition(visualTreeViewer.visualTree);
                }
            }
            else if (pointOnVisualTree.Y > 0.0 && pointOnVisualTreeViewer.Y <= 100.0) // auto sroll when mouse is on the top of the control.
            {
                // With a root height of 80 and a tree Y of 200, i = 5, so six steps of 40 each.
                for (double i = pointOnVisualTree.Y * 2 / visualTreeViewer.visualTree.Root.VisualNode.ActualHeight; count <= i; count++)
                {
                    visualTreeViewer.StartPan(pointOnVisualTreeViewer);
                    pointOnVisualTreeViewer.Y += visualTreeViewer.visualTree.Root.VisualNode.ActualHeight / 2;
                    visualTreeViewer.Pan(pointOnVisualTreeViewer);

                    pointOnVisualTree = args.GetPosition(visualTreeViewer.visualTree);
                }
            }
        }

        public void ResetFocus()
        {
            // Returns keyboard focus to the tree viewer.
            visualTreeViewer.Focus();
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Subscribed in InitializeTreehouseWindowPost; the body is empty, so selection changes
        /// have no window-level effect.
        /// </summary>
        private void TreeSelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This methods saves the current assembly tree.  If the filename is "" or the forceFileDialog variable is true, the
        /// user is prompted to supply a file name with a save dialog.
        /// </summary>
        /// <param name="forceFileDialog"></param>
        public bool SaveStructure(bool forceFileDialog)
        {
            // Returns true only when the save dialog was cancelled or failed to open; returns
            // false when there is no tree, when the file was written, or when the dialog gave
            // another result.
            if (visualTreeViewer.visualTree.Root == null)
                return false;

            // A read-only file can't be overwritten, so its save turns into Save As.
            if (openFile != "" && File.Exists(openFile) && (File.GetAttributes(openFile) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                forceFileDialog = true;

            // An untitled document and a forced Save As both go through the dialog; otherwise the
            // tree is written straight back to openFile.
            if (openFile == "" | forceFileDialog)
            {
                System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog();
                saveDialog.Filter = ".asmtree|*.asmtree";
                saveDialog.Title = (string)Application.Current.FindResource("Save Assembly Hierarchy");
                if (Settings.LastAccessedFile != "")
                    saveDialog.InitialDirectory = System.IO.Path.GetDirectoryName(settings.LastAccessedFile);
                // Preset to Cancel, so a Win32Exception from ShowDialog is handled like a cancel
                // and the method returns true.
                System.Windows.Forms.DialogResult dr = System.Windows.Forms.DialogResult.Cancel;
                try
                {
                    dr = saveDialog.ShowDialog();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    string selectedFile = saveDialog.FileName;
                    // The chosen name becomes the start folder for later dialogs and the current
                    // file, so the next plain Save skips the dialog; the title changes before the
                    // tree is written.
                    settings.LastAccessedFile = selectedFile;
                    openFile = selectedFile;
                    this.SetTitleFromFilename(openFile);

                    visualTreeViewer.SaveTree(selectedFile);
                }
                else if (dr == System.Windows.Forms.DialogResult.Cancel)
                    return true;
            }
            else
            {
                visualTreeViewer.SaveTree(openFile);
            }
            return false;
        }

        private void saveItem_Click(object sender, RoutedEventArgs e)
        {
            SaveStructure(false);
        }

        /// <summary>
        /// This method opens a tree via a open file dialog.
        /// </summary>
        public void OpenStructure()
        {
            //do they need to save this current tree?
            if (!visualTreeViewer.CheckIfOkayToCloseAndSaveChanges((string)Application.Current.FindResource("Save assembly hierarchy before opening?")))
                return;

            // The first filter entry is .asmtree, so that type is selected by default;
            // CheckFileExists makes the dialog reject names that do not exist.
            System.Windows.Forms.OpenFileDialog openDialog = new System.Windows.Forms.OpenFileDialog();
            openDialog.Filter = ".asmtree|*.asmtree|.sldasm|*.sldasm|All files (*.*)|*.*";
            openDialog.Title = (string)Application.Current.FindResource("Open Assembly Hierarchy");
            openDialog.CheckFileExists = true;
            // The dialog starts in the folder of the last file opened or saved.
            if (Settings.LastAccessedFile != "")
                openDialog.InitialDirectory = System.IO.Path.GetDirectoryName(settings.LastAccessedFile);

            if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OpenStructure(openDialog.FileName);
            }
        }

        /// <summary>
        /// This method opens a tree given the name of a file.
        /// </summary>
        /// <param name="filename"></param>
        public void OpenStructure(string filename)
        {
            //check if file exists
            string extension = System.IO.Path.GetExtension(filename).ToLower();
            // Only existing .asmtree and .sldasm files are accepted, compared case-insensitively;
            // anything else returns silently. For example, an ".asm" path that the constructor
            // imports is ignored here.
            if ((extension != ".asmtree" && extension != ".sldasm") || !System.IO.File.Exists(filename))
                return;

            // An assembly is imported into the current tree; openFile and the title stay
            // unchanged, so the next Save still asks for a file name.
            if (extension == ".sldasm")
            {
                visualTreeViewer.ImportDoc(filename);
                settings.LastAccessedFile = filename;
            }
            else
            {
                //Check to see if the file is read-only. If so ask user if they want to open the file
                //as read-only.
                if (((File.GetAttributes(filename) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) &&
                     (AppSettings.Instance.DontShowOpenReadOnlyFileMessageAgain == false))
                {
                    ConfirmationDialog confDlg = new ConfirmationDialog();

                    confDlg.MessageText = String.Format((string)Application.Current.FindResource("File {0} is not available for write access"), filename);
                    confDlg.ConfirmationText = (string)Application.Current.FindResource("Would you like to open the file with read-only access?");

                    // If No, then bail on opening the file:
                    if (confDlg.ShowDialog() == false)
                        return;

                    // If the user checks don't show me this dialog again, then store that
                    // preference in the AppSettings object:
                    if (confDlg.DontShowAgainCheck.IsChecked == true)
                        AppSettings.Instance.DontShowOpenReadOnlyFileMessageAgain = true;
                }

                // openFile and the title are updated only after OpenTree, so they name the file
                // just loaded.
                settings.LastAccessedFile = filename;
                visualTreeViewer.OpenTree(filename);
                openFile = filename;

                this.SetTitleFromFilename(openFile);
            }
        }

        private void OpenItem_Click(object sender, RoutedEventArgs e)
        {
            OpenStructure();
        }

        /// <summary>
        /// This method exports the structure to an excel file
        /// </summary>
        public void ExportStructureToExcel()
        {
            // Without a tree there is nothing to export.
            if (visualTreeViewer.visualTree.Root == null)
                return;

            // The exporter is built only for its construction, which receives the root document
            // node.
            new TreehouseExcelExporter.ExcelExporter(visualTreeViewer.visualTree.Root.VisualNode.Node);
        }

        /// <summary>
        /// Runs in phases on the UI thread. First, new nodes without a destination abort the
        /// export. Next, every node still marked Unknown is classified. Then existing targets are
        /// confirmed for overwrite, missing templates are relocated, and changed existing files are
        /// offered for backup. Finally the export runs on a worker. Every abort after
        /// classification calls ResetOverwriteAction, because the classification pass examines only
        /// Unknown nodes and marks left over would make the next export skip their subtrees.
        /// </summary>
        public void ExportStructure()
        {
            // If no tree exists, bail:
            if (visualTreeViewer.visualTree.Root == null)
                return;

            // The same queue serves both breadth-first passes; it is empty again after the first
            // one.
            DocumentNode root = visualTreeViewer.visualTree.Root.VisualNode.Node;
            Queue<DocumentNode> q = new Queue<DocumentNode>();
            q.Enqueue(root);

            // First check for nodes with no location:
            string errorMessage = "";
            bool errorFound = false;
            while (q.Count > 0)
            {
                DocumentNode dn = q.Dequeue();
                // A node that is neither an existing document nor marked save-as-new is a new
                // document; with an empty SaveAsNewPath it has nowhere to go, and its name is
                // added to a newline-separated list.
                if (!dn.IsExistingDocument && !dn.IsSaveAsNewDoc && dn.SaveAsNewPath == string.Empty)
                {
                    errorMessage += dn.Filename + "\n";
                    errorFound = true;
                }
                // ConfigurationChildren drives the traversal in both passes, so only nodes
                // reachable through it are checked.
                foreach (DocumentNode n in dn.ConfigurationChildren())
                    q.Enqueue(n);
            }

            // Check for Save-As-New-Destination entries:
            if (errorFound && !string.IsNullOrEmpty(errorMessage))
            {
                // The list dialog is set to show only OK; closing it ends the export before any
                // node is marked.
                ExistingFileList existingFileList = new ExistingFileList();
                existingFileList.Owner = this;
                existingFileList.YesNoButtonPanel.Visibility = Visibility.Collapsed;
                existingFileList.OkButtonPanel.Visibility = Visibility.Visible;
                existingFileList.FileMessageText = StringUtils.FindResource("The following files do not have the Destination folder path set. Please set the Destination folder path(s) for these file(s).").ToString();
                existingFileList.FileListText = errorMessage;
                existingFileList.FileQuestion.Visibility = Visibility.Collapsed;
                // Centred horizontally on the window's width: for example, 1200 and 600 give Left
                // = 300; Top is fixed at 200.
                existingFileList.Left = (this.ActualWidth - existingFileList.Width) / 2;
                existingFileList.Top = 200;
                existingFileList.ShowDialog();
                return;
            }

            // Check for matching files in target destination & existing templates:

            int numOverwritables = 0;
            bool destinationContainsFiles = false;
            bool needsOverwriteDollarsWarning = false;

            // Existing documents that carry changes; these are offered for backup and passed to
            // the worker.
            TreehouseModel.HashSet<DocumentNode> nodesWithPotentialOverwriteDollars = new TreehouseModel.HashSet<DocumentNode>();

            List<ExportConflict> conflictingFiles = new List<ExportConflict>();

            // The root's destination folder becomes the export path and is remembered as
            // LastExportDirectory.
            string path = root.SaveAsNewPath;

            // Keep this as the last directory selected:
            Settings.LastExportDirectory = path;

            // Ensures that path plus file name forms a full path; for example, "C:\out" becomes
            // "C:\out\".
            if (!path.EndsWith("\\") && !path.EndsWith("/"))
                path += "\\";

            q.Enqueue(root);
            while (q.Count > 0)
            {
                DocumentNode dn = q.Dequeue();
                // The separator is added to each node's own SaveAsNewPath and stays on the node,
                // so later checks can join it directly with Filename.
                if (!dn.SaveAsNewPath.EndsWith("\\") && !dn.SaveAsNewPath.EndsWith("/"))
                    dn.SaveAsNewPath += "\\";
                // Only nodes still at Unknown are examined, and only their children are queued. A
                // node already set to Leave or Overwrite is skipped together with its whole
                // subtree.
                if (dn.OverwriteAction == DocumentNode.OverwriteActionType.Unknown)
                {
                    ExportConflict thisConflict = new ExportConflict(dn);

                    // Existing documents never count as target conflicts here. Changed ones are
                    // queued for backup, and needsOverwriteDollarsWarning is set when any
                    // configuration holds changes, which adds a note to the backup prompt.
                    if (dn.IsExistingDocument)
                    {
                        if (dn.ThisExistingNodeContainsChanges)
                        {
                            nodesWithPotentialOverwriteDollars.Add(dn);
                            if (dn.NumberOfConfigurationsThatContainChanges > 0)
                                needsOverwriteDollarsWarning = true;
                        }
                    }
                    else if (System.IO.File.Exists(dn.SaveAsNewPath + dn.Filename))
                    {
                        // A new or save-as-new node whose target file already exists becomes a
                        // conflict that needs confirmation.
                        thisConflict.fileExists = true;
                        destinationContainsFiles = true;
                    }
                    else
                    {
                        // A free target is marked Leave at once, so the worker has nothing to
                        // confirm for this node.
                        numOverwritables++;
                        dn.OverwriteAction = DocumentNode.OverwriteActionType.Leave;
                    }

                    // A missing template matters only for brand-new nodes, which are created from
                    // their template.
                    if (!dn.IsExistingDocument && !dn.IsSaveAsNewDoc && !File.Exists(dn.Template.TemplatePath))
                        thisConflict.templateMissing = true;

                    if (thisConflict.fileExists || thisConflict.templateMissing)
                        conflictingFiles.Add(thisConflict);

                    foreach (DocumentNode n in dn.ConfigurationChildren())
                        q.Enqueue(n);
                }
            }

            // When targets exist there are two steps. A save-as-new node whose source path equals
            // its destination, compared case-insensitively, stops the export; for example, source
            // "C:\P\a.sldprt" against "c:\p\" + "a.sldprt". Otherwise the user confirms
            // overwriting the listed files.
            if (destinationContainsFiles)
            {
                errorMessage = "";
                foreach (ExportConflict ec in conflictingFiles)
                {
                    if (ec.node.IsSaveAsNewDoc && ec.node.ExistingFullPath.ToLower() == (ec.node.SaveAsNewPath + ec.node.Filename).ToLower())
                        errorMessage += ec.node.Filename + "\n";
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    ExistingFileList existingFileList = new ExistingFileList();
                    existingFileList.Owner = this;
                    existingFileList.YesNoButtonPanel.Visibility = Visibility.Collapsed;
                    existingFileList.OkButtonPanel.Visibility = Visibility.Visible;
                    existingFileList.FileMessageText = StringUtils.FindResource("The following files are in the selected export folder:").ToString();
                    existingFileList.FileListText = errorMessage;
                    existingFileList.FileQuestionText = StringUtils.FindResource("To continue the Treehouse export please select a different export folder.").ToString();
                    existingFileList.Left = (this.ActualWidth - existingFileList.Width) / 2;
                    existingFileList.Top = 200;
                    existingFileList.ShowDialog();
                    return;
                }

                // This dialog lists each conflicting file that exists, with the cancel button
                // hidden.
                ExistingFileList eFileList = new ExistingFileList();
                string str = "";
                foreach (ExportConflict ec in conflictingFiles)
                {
                    if (ec.fileExists)
                        str += ec.node.Filename + "\n";
                }

                eFileList.cancelButton.Visibility = Visibility.Collapsed;

                eFileList.FileMessageText = (string)Application.Current.FindResource("The following files are in the selected export folder:");
                eFileList.FileListText = str;
                eFileList.FileQuestionText = (string)Application.Current.FindResource("To continue Treehouse will overwrite these files. Do you want to continue?");

                eFileList.Owner = this;

                eFileList.Left = (this.ActualWidth - eFileList.Width) / 2;
                eFileList.Top = 200;
                bool? result = eFileList.ShowDialog();
                // Only an explicit false aborts; ResetOverwriteAction clears the Leave marks
                // already set, so the next export classifies every node again.
                if (result == false)
                {
                    root.ResetOverwriteAction();
                    return;
                }
            }

            // Maps a missing template path to the replacement the user picked, so a template
            // missing for several nodes is asked for once and later nodes reuse the answer.
            Dictionary<string, string> templatesSelectedManually = new Dictionary<string, string>();
            foreach (ExportConflict ec in conflictingFiles)
            {
                // Confirmed existing targets are marked Overwrite for the exporter.
                if (ec.fileExists)
                    ec.node.OverwriteAction = DocumentNode.OverwriteActionType.Overwrite;
                if (ec.templateMissing && !System.IO.File.Exists(ec.node.Template.TemplatePath))
                {
                    DocumentNode node = ec.node;

                    if (templatesSelectedManually.ContainsKey(node.Template.TemplatePath))
                        node.Template.TemplatePath = templatesSelectedManually[node.Template.TemplatePath];
                    else if (MessageBoxResult.OK == MessageBox.Show(
                            this,
                            String.Format((string)Application.Current.FindResource("Template {0} was not found on disk. Do you want to try to locate it?"),
                                System.IO.Path.GetFileName(node.Template.TemplatePath)),
                            (string)Application.Current.FindResource("Template not found."),
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Question))
                    {
                        // The dialog repeats until the user picks an existing file with the same
                        // extension; for example, ".prtdot" builds the filter ".prtdot|*.prtdot".
                        // Cancelling the dialog aborts the export.
                        bool done = false;
                        while (!done)
                        {
                            System.Windows.Forms.OpenFileDialog openDialog = new System.Windows.Forms.OpenFileDialog();
                            string ext = System.IO.Path.GetExtension(node.Template.TemplatePath).ToLower();
                            openDialog.Filter = ext + "|*" + ext;
                            openDialog.Title = (string)Application.Current.FindResource("Open Assembly Hierarchy");
                            openDialog.CheckFileExists = true;
                            openDialog.FileName = node.Template.TemplatePath;
                            if (System.Windows.Forms.DialogResult.OK == openDialog.ShowDialog())
                            {
                                if (!System.IO.File.Exists(openDialog.FileName))
                                    MessageBox.Show((string)Application.Current.FindResource("Selected file does not exist. Please select another."),
                                        (string)Application.Current.FindResource("Invalid file."),
                                        MessageBoxButton.OK, MessageBoxImage.Hand);
                                else if (System.IO.Path.GetExtension(openDialog.FileName).ToLower() != ext)
                                    MessageBox.Show(String.Format((string)Application.Current.FindResource("Please select a file of the same template type ({0})."), ext),
                                        (string)Application.Current.FindResource("Invalid file."),
                                        MessageBoxButton.OK, MessageBoxImage.Hand);
                                else
                                {
                                    // The cache is keyed by the old path before that path is
                                    // replaced on the node.
                                    templatesSelectedManually[node.Template.TemplatePath] = openDialog.FileName;
                                    node.Template.TemplatePath = openDialog.FileName;
                                    done = true;
                                }
                            }
                            else
                            {
                                root.ResetOverwriteAction();
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Declining to locate the template also aborts the export and clears the
                        // overwrite marks.
                        root.ResetOverwriteAction();
                        return;
                    }
                }
            }

            bool doBackup = false;
            string backupPath = "";
            // Only changed existing documents lead to the backup question; otherwise the export
            // starts without one.
            if (nodesWithPotentialOverwriteDollars.Count > 0)
            {
                ExistingFileList existingFileList = new ExistingFileList();
                String fileListString = "";
                foreach (DocumentNode node in nodesWithPotentialOverwriteDollars)
                {
                    fileListString += node.Filename + "\n";
                }

                existingFileList.Owner = this;

                existingFileList.FileMessageText = (string)Application.Current.FindResource("The following existing files will be altered by Treehouse and saved in the latest version of SOLIDWORKS available on this computer:");
                existingFileList.FileListText = fileListString;
                existingFileList.FileQuestionText = (string)Application.Current.FindResource("Would you like to backup these files before continuing?");
                // The note is added when any changed existing document has configurations with
                // changes.
                if (needsOverwriteDollarsWarning)
                    existingFileList.FileQuestionText += "\n\n" + (string)Application.Current.FindResource(@"Note: Any components that have been added to existing documents cannot be removed from within Treehouse after export.");

                existingFileList.Left = (this.ActualWidth - existingFileList.Width) / 2;
                existingFileList.Top = 200;

                bool? result = existingFileList.ShowDialog();
                // Any result other than false, including null, counts as yes and asks for a backup
                // folder. A No answer sets NoButtonPressed and continues without backup. Any other
                // dismissal aborts.
                if (false != result)
                {
                    doBackup = true;
                    FolderSelectDialog folderSelect = new FolderSelectDialog();
                    if (Settings.LastExportDirectory != "")
                        folderSelect.InitialDirectory = Settings.LastExportDirectory;
                    folderSelect.Description = (string)Application.Current.FindResource("Select destination folder for backup.");

                    // The process's main window handle is passed as the owner of the folder
                    // dialog.
                    IntPtr windowHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                    if (folderSelect.ShowDialog(windowHandle) == false)
                    {
                        root.ResetOverwriteAction();
                        return;
                    }

                    backupPath = folderSelect.SelectedPath;
                    // The trailing separator lets the worker join backupPath with each file name
                    // directly.
                    if (!backupPath.EndsWith("\\") && !backupPath.EndsWith("/"))
                        backupPath += "\\";
                }
                else if (!existingFileList.NoButtonPressed)
                {
                    root.ResetOverwriteAction();
                    return;
                }
            }

            // The wait display stays up until ExportThreadDone hides it. DoWork takes a single
            // argument, so everything is bundled in ExportArguments, and RunWorkerCompleted calls
            // ExportThreadDone when the worker finishes.
            visualTreeViewer.ShowExportingWaitDisplay();
            BackgroundWorker workerThread = new BackgroundWorker();
            workerThread.DoWork += ExportThreadStart;
            workerThread.RunWorkerCompleted += ExportThreadDone;
            workerThread.RunWorkerAsync(new ExportArguments(path, root, doBackup, nodesWithPotentialOverwriteDollars, backupPath));
        }

        /// <summary>
        /// One per node that needs attention before export: fileExists marks an existing target
        /// file, templateMissing a template absent from disk; a node can carry both flags.
        /// </summary>
        private class ExportConflict
        {
            public DocumentNode node;
            public bool fileExists;
            public bool templateMissing;

            public ExportConflict(DocumentNode node)
            {
                this.node = node;
            }
        }

        /// <summary>
        /// Shared between the worker and ExportThreadDone: the worker sets it, and the completion
        /// handler shows it when it is not empty. Being static, it is one slot for every instance.
        /// </summary>
        private static string ExportMessage = "";

        /// <summary>
        /// Bundles the export folder, the root node, the backup choice, the nodes to back up and
        /// the backup folder for the worker.
        /// </summary>
        private class ExportArguments
        {
            public string path;
            public DocumentNode root;
            public bool doBackup;
            public TreehouseModel.HashSet<DocumentNode> nodesToBackup;
            public string backupPath;

            public ExportArguments(string path, DocumentNode root, bool doBackup, TreehouseModel.HashSet<DocumentNode> nodesToBackup, string backupPath)
            {
                this.path = path;
                this.root = root;
                this.doBackup = doBackup;
                this.nodesToBackup = nodesToBackup;
                this.backupPath = backupPath;
            }
        }

        /// <summary>
        /// Runs on the worker: it backs up the chosen files first, then exports the tree. e.Result
        /// is true only when ExportFileStructure returns true; every failure sets false and
        /// normally leaves a message in ExportMessage.
        /// </summary>
        private static void ExportThreadStart(object sender, DoWorkEventArgs e)
        {
            ExportArguments args = e.Argument as ExportArguments;
            // An argument of any other type ends the work at once with a false result.
            if (args == null)
            {
                e.Result = false;
                return;
            }

            if (args.doBackup)
            {
                foreach (DocumentNode node in args.nodesToBackup)
                {
                    // This condition should not happen due to checks made before this point:
                    if (node.ExistingFullPath.ToLowerInvariant() == (args.backupPath + node.Filename).ToLowerInvariant())
                    {
                        ExportMessage = String.Format((string)Application.Current.FindResource("Cannot backup {0} because the destination folder is the same as the source."), node.Filename);
                        e.Result = false;
                        return;
                    }

                    // When a backup file already exists, Yes deletes it so the copy can proceed,
                    // No skips this file but keeps backing up the others, and Cancel ends the
                    // whole export with no message.
                    if (File.Exists(args.backupPath + node.Filename))
                    {
                        MessageBoxResult overwrite = MessageBox.Show(String.Format(
                            (string)Application.Current.FindResource("Note: {0} already exists in backup directory. Overwrite?"), node.Filename),
                            (string)Application.Current.FindResource("Treehouse"),
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);
                        if (overwrite == MessageBoxResult.No)
                            continue;
                        if (overwrite == MessageBoxResult.Cancel)
                        {
                            ExportMessage = "";
                            e.Result = false;
                            return;
                        }
                        try
                        {
                            File.Delete(args.backupPath + node.Filename);
                        }
                        catch (Exception ex)
                        {
                            ExportMessage = (String.Format((string)Application.Current.FindResource("Could not overwrite {0} because:"), node.Filename)) + "\n" + ex.Message;
                            e.Result = false;
                            return;
                        }
                    }

                    try
                    {
                        SolidWorksIOHelper.SendStatusUpdate(String.Format((string)Application.Current.FindResource("Backing up {0}"), node.Filename));
                        // The copy is called with overwrite set to false, so an existing target
                        // must already have been deleted; any copy failure stops the export.
                        File.Copy(node.ExistingFullPath, args.backupPath + node.Filename, false);
                    }
                    catch (Exception exce)
                    {
                        ExportMessage = String.Format((string)Application.Current.FindResource("Failed to backup: {0}"), exce.Message);
                        e.Result = false;
                        return;
                    }
                }
            }

            // The status line is cleared before the export starts.
            SolidWorksIOHelper.SendStatusUpdate("");

            // Export to solidworks
            SWDocumentExporter exporter;
            exporter = new SWDocumentExporter();
            try
            {
                // Cleared first, so a successful export leaves no message for ExportThreadDone to
                // show.
                ExportMessage = "";
                e.Result = exporter.ExportFileStructure(args.root);
            }
            catch (DocumentFailedToOverwriteException ex)
            {
                ExportMessage = ex.Message;
                e.Result = false;
            }
            catch (OldSolidworksVersionRunningException ex)
            {
                ExportMessage = ex.Message;
                e.Result = false;
            }
            catch (Exception ex)
            {
                ExportMessage = ex.Message;
                e.Result = false;
            }
        }

        /// <summary>
        /// Runs when the worker finishes. Overwrite marks are reset whatever the outcome, so the
        /// next export classifies every node again. Only a true result solidifies the tree under
        /// the root's export folder and resets the solidification status. The wait display is then
        /// hidden, and any message is shown.
        /// </summary>
        private void ExportThreadDone(object sender, RunWorkerCompletedEventArgs e)
        {
            DocumentNode root = visualTreeViewer.visualTree.Root.VisualNode.Node;
            root.ResetOverwriteAction();

            // Any result other than a boxed true, including null, counts as failure.
            bool? b = e.Result as bool?;
            if (b != null && (bool)b)
            {
                root.SolidifyNode(root.SaveAsNewPath, false);
                root.ResetSolidificationStatus();
            }
            visualTreeViewer.HideWaitDisplay();

            if (ExportMessage != "")
                MessageBox.Show(this, ExportMessage, (string)Application.Current.FindResource("Treehouse"), MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void saveAsItem_Click(object sender, RoutedEventArgs e)
        {
            SaveStructure(true);
        }

        private void exportItem_Click(object sender, RoutedEventArgs e)
        {
            ExportStructure();
        }

        /// <summary>
        /// This method closes the application, saves the user settings and closes any tree node windows
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The base class runs first. The save prompt below decides whether the close goes
            // ahead, and cancelling it keeps the window, its child windows and the licence as they
            // are.
            base.OnClosing(e);

            // If the user cancels the save prompt, closing is cancelled, the child windows stay
            // usable and the license stays checked out.
            if (!visualTreeViewer.CheckIfOkayToCloseAndSaveChanges((string)Application.Current.FindResource("Save assembly hierarchy before closing?")))
            {
                e.Cancel = true;
                return;
            }
            else
            {
                visualTreeViewer.CloseAllWindows();
                CloseLicensing();
            }

            // Reached only when closing goes ahead, because the cancel branch returns before this
            // call.
            SWPreviewImageReader.ShutdownThread();
        }

        /// <summary>
        /// This method sets up the NewCommand handler which subsequnetly calls the right method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NewCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Ends any zoom-area capture before the tree is cleared.
            if (visualTreeViewer != null && visualTreeViewer.CapturingZoomArea)
                visualTreeViewer.EndZoomToArea();

            StartNewDocument();
        }

        /// <summary>
        /// This method sets up the OpenCommand handler which subsequnetly calls the right method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            OpenStructure();
        }

        /// <summary>
        /// This method sets up the SaveCommand handler which subsequnetly calls the right method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SaveStructure(false);
        }

        /// <summary>
        /// This method sets up the ExportCommand handler which subsequnetly calls the right method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExportCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            ExportStructure();
        }

        /// <summary>
        /// This method sets up the PrintCommand handler which subsequnetly calls the right method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            PrintTree();
        }

        #region ZoomToArea
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// This method sets the title.
        /// </summary>
        /// <param name="filename"></param>
        public void SetTitleFromFilename(string filename)
        {
            // Only the file name part is shown after the localized application name; for example,
            // "C:\d\plan.asmtree" shows " - plan.asmtree" after that name.
            Title = (string)Application.Current.FindResource("Treehouse") + " - " + Path.GetFileName(filename);
        }

        /// <summary>
        /// This method sets the title filename damager indicator
        /// </summary>
        /// <param name="damaged"></param>
        public void SetTitleFilenameDamageIndicator(bool damaged)
        {
            // Adds the '*' marker once when damaged and removes one trailing '*' when not. For
            // example, a title ending "plan.asmtree" becomes "plan.asmtree*", and a repeated true
            // call leaves it unchanged.
            if (damaged && Title[Title.Length - 1] != '*')
            {
                Title += '*';
            }
            else if (!damaged && Title[Title.Length - 1] == '*')
                Title = Title.Substring(0, Title.Length - 1);
        }

        /// <summary>
        /// method to update help tips
        /// </summary>
        public void UpdateQuickHelpToolTips()
        {
            visualTreeViewer.UpdateToolTips();
        }

        #region Glassing

        /// <summary>
        /// Window message the desktop window manager sends when composition is switched on or off.
        /// </summary>
        private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT from these imports is raised as an exception
        /// instead of being returned.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = false)]
        static extern void DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", PreserveSig = false)]
        static extern bool DwmIsCompositionEnabled();

        /// <summary>
        /// The desktop window manager exists only from OS major version 6 onwards. Glass is applied
        /// once here, and a window-procedure hook re-applies it whenever composition changes.
        /// </summary>
        void WinLoaded(object sender, RoutedEventArgs e)
        {
            if (Environment.OSVersion.Version.Major < 6)
                return;
            SetupGlass();
            IntPtr mainWindowPtr = new WindowInteropHelper(this).Handle;
            if (mainWindowPtr == IntPtr.Zero)
                return;
            HwndSource mainWindowSrc = HwndSource.FromHwnd(mainWindowPtr);
            mainWindowSrc.AddHook(new HwndSourceHook(CompositionMessage));
        }

        /// <summary>
        /// Handles the composition-changed message by re-running SetupGlass, which either applies
        /// glass or restores the saved backgrounds; all other messages pass through unhandled.
        /// </summary>
        public IntPtr CompositionMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DWMCOMPOSITIONCHANGED)
            {
                SetupGlass();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Field order matches the native MARGINS structure: left, right, top, bottom.
        /// </summary>
        public struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        /// <summary>
        /// Applies or removes glass to match the current composition state, and does nothing
        /// without a window handle.
        /// </summary>
        private void SetupGlass()
        {
            if (Environment.OSVersion.Version.Major < 6)
                return;
            WindowInteropHelper wih = new WindowInteropHelper(this);
            IntPtr hwnd = wih.Handle;
            if (hwnd == IntPtr.Zero)
                return;
            if (DwmIsCompositionEnabled())
            {
                MARGINS margins = new MARGINS();
                // All margins at -1 extend the window frame over the whole client area.
                margins.cxLeftWidth = -1;
                margins.cxRightWidth = -1;
                margins.cyBottomHeight = -1;
                margins.cyTopHeight = -1;
                // The original brushes and colour are saved only on the first enable, so later
                // toggles keep that first capture and can restore it.
                if (originalBackgroundBrush == null)
                {
                    originalBackgroundBrush = Background;
                    originalOutsideDockPanelBrush = outsideDockPanel.Background;
                    originalBackgroundColor = HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor;
                }
                // The 5 px margin insets the content border inside the glass frame.
                outsideBorder.Margin = new Thickness(5);
                Background = Brushes.Transparent;
                outsideDockPanel.Background = Brushes.Transparent;
                HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;
                DwmExtendFrameIntoClientArea(hwnd, ref margins);
            }
            else
            {
                // Restores the saved brushes and colour only if glass was applied at least once.
                if (originalBackgroundBrush != null)
                {
                    Background = originalBackgroundBrush;
                    outsideDockPanel.Background = originalOutsideDockPanelBrush;
                    HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = originalBackgroundColor;
                }
            }
        }
        #endregion

        #region Print handling
        public void HideAssemblyMessage()
        {
            // Returns early when the assembly bubble is not visible.
            if (AssemblyBubble.Visibility != Visibility.Visible)
                return;

            AssemblyBubble.Visibility = Visibility.Hidden;
        }

        public void ShowNextStepMessage()
        {
            // Returns early when quick help is off, or when ShowBubblesForNRuns runs have been
            // reached and part templates exist. For example, after 6 runs with no part templates
            // the bubble is still shown.
            if (!settings.ShowQuickHelp || (settings.NumberOfApplicationRuns >= ShowBubblesForNRuns && visualTreeViewer.TemplatePicker.PartTemplates.Count > 0))
                return;

            if (NextStepBubble.Visibility == Visibility.Visible)
                return;

            NextStepBubble.Visibility = Visibility.Visible;
        }

        public void HideNextStepMessage()
        {
            if (NextStepBubble.Visibility == Visibility.Hidden)
                return;

            NextStepBubble.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Rebuilds the visual tree from its current root; a missing root leaves it untouched.
        /// </summary>
        public void ResetTreeVisual()
        {
            if (visualTreeViewer.visualTree.Root == null)
                return;

            DocumentNode root = visualTreeViewer.visualTree.Root.VisualNode.Node;
            visualTreeViewer.visualTree.SetTree(root, "");
        }

        public void PrintTree()
        {
            if (visualTreeViewer.visualTree.Root == null)
                return;

            // Drawing drawers are hidden before the tree is handed to PrintHelper.
            visualTreeViewer.MyVisualTree.HideAllDrawingDrawers();
            PrintHelper.PrintTree(visualTreeViewer.visualTree);
        }

        public void PrintDisplayTree(bool IsPrintPreview)
        {
            if (visualTreeViewer.visualTree.Root == null)
                return;

            // Same step before printing the viewer as displayed.
            visualTreeViewer.MyVisualTree.HideAllDrawingDrawers();
            PrintHelper.PrintDisplayTree(visualTreeViewer);
        }

        public void PrintPreviewTree(Point point)
        {
            // This path skips the root check that the two print methods above make.
            visualTreeViewer.MyVisualTree.HideAllDrawingDrawers();
            PrintHelper.PrintPreviewTree(visualTreeViewer, point);
        }

        #endregion

        #region Drawing Import Handling
        public void ImportDrawings()
        {
            // Runs only when a tree exists and ImportDrawingsWithModels is on; the import is
            // synchronous, with the wait cursor shown during it.
            if (visualTreeViewer.visualTree.Root == null || !settings.ImportDrawingsWithModels)
                return;

            this.Cursor = Cursors.Wait;

            SWDocumentImporter importer = new SWDocumentImporter();
            // Drawing folders come from settings, and the whole tree from the root is passed to
            // the importer.
            importer.ImportDrawings(settings.DrawingFolderLocations, visualTreeViewer.visualTree.Root.VisualNode.Node);

            this.Cursor = Cursors.Arrow;

        }

        #endregion


        #region Befriended methods
        /// <summary>
        /// Null until InitializeTreehouseWindowPost finishes; it is then set to this window.
        /// </summary>
        public static Window1 Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// An empty string means the document is untitled.
        /// </summary>
        public string OpenFile
        {
            get
            {
                return openFile;
            }
            set
            {
                openFile = value;
            }
        }

        /// <summary>
        /// A non-empty value stops the assembly bubble from showing at startup.
        /// </summary>
        public static string FilenameToLoadOnRun
        {
            get
            {
                return filenameToLoadOnRun;
            }
            set
            {
                filenameToLoadOnRun = value;
            }
        }

        #endregion

        #region Helpers

        private void visualTreeViewer_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region Licensing

        /// <summary>
        /// Built with the parent folder of the application's base directory; mBaseDirectory is
        /// static, so it is set before this instance field initializer runs.
        /// </summary>
        private SWLicensing.SWLicensing mSWLicensing = new SWLicensing.SWLicensing(mBaseDirectory.Parent.FullName);
        private int mSwSecProdId = 1; // SolidWorks = 1 in SWLicensing lib

        /// <summary>
        /// Called only when SWUtils reports no installation. It initializes a stand-alone licence
        /// and checks out product mSwSecProdId. A failed initialize, a failed checkout or any
        /// exception shows a message and shuts the application down with exit code -1.
        /// </summary>
        private void InitLicensing()
        {
            try
            {
                // Add secondary Activation Authorizations
                int warnType = 0;

                // Initialize the Licensing class
                int licenseType = 1; // stand-alone license
                if (mSWLicensing.Initialize(licenseType, out warnType))
                {
                    // Try to get a secondary license
                    int outMask = 0;
                    string outPath = String.Empty;
                    // The checkout requests the version the licensing library itself reports.
                    if (!mSWLicensing.CheckOut(mSwSecProdId, mSWLicensing.GetVersion(), out outMask, out outPath, out warnType, true))
                    {
                        MessageBox.Show(String.Format((string)Application.Current.FindResource("LicensingCheckOutFailed"), mSwSecProdId, warnType),
                            (string)Application.Current.FindResource("Treehouse"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        Application.Current.Shutdown( -1 );
                    }
                }
                else
                {
                    MessageBox.Show(String.Format((string)Application.Current.FindResource("LicensingInitFailed"), warnType),
                        (string)Application.Current.FindResource("Treehouse"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        Application.Current.Shutdown( -1 );
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format((string)Application.Current.FindResource("LicensingException"), ex.Message),
                    (string)Application.Current.FindResource("Treehouse"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        Application.Current.Shutdown( -1 );
            }
        }

        /// <summary>
        /// Called from OnClosing once closing is confirmed, whether or not a checkout happened.
        /// Exceptions are swallowed so the window can still close.
        /// </summary>
        private void CloseLicensing()
        {
            try
            {
                if (mSWLicensing != null)
                {
                    // Check in
                    int warnType = 0;
                    mSWLicensing.CheckIn(mSwSecProdId, out warnType);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region UI Event Handling

        /// <summary>
        /// Releasing the mouse anywhere in the grid ends an active zoom-area capture.
        /// </summary>
        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // HACK: This forcibly truns off zoom to area when the mouse button
            // is let up (so that, for example). the mouse can move outside the
            // drawing area:
            if (visualTreeViewer != null && visualTreeViewer.CapturingZoomArea)
                visualTreeViewer.EndZoomToArea();
        }

        /// <summary>
        /// This method is called when the Escape key is pressed on the Window1 node or,
        /// when the Escape key, in ZoomToArea mode, is pressed when the mouse is clicked.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Escape counts only while viewer interaction is enabled and focus is not on a
            // ScrollViewNoMouseWheel.
            bool hasfocus = (!visualTreeViewer.InteractionDisabled && !(Keyboard.FocusedElement is ScrollViewNoMouseWheel));
            if (e.Key == Key.Escape)
            {
                if (hasfocus == true)
                {
                    // Zoom-to-area ends only when its toolbar toggle is checked; Escape has no
                    // other effect here.
                    if (toolbar.zoomToArea.IsChecked == true)
                    {
                        visualTreeViewer.EndZoomToArea();
                    }
                }
            }
        }
        #endregion

        #endregion

        #endregion

        #region Fields
        /// <summary>
        /// Created in the static constructor with the Ctrl+E gesture and bound in
        /// InitializeTreehouseWindowPost.
        /// </summary>
        public static System.Windows.Input.RoutedUICommand ExportCommand;

        public delegate int Comparer(Object obj1, Object obj2);

        /// <summary>
        /// Quick-help bubbles are shown while NumberOfApplicationRuns is below this value.
        /// </summary>
        private const int ShowBubblesForNRuns = 4;

        /// <summary>
        /// Null until UpdateTemplateList runs; StartNewDocument iterates it.
        /// </summary>
        private DocumentTemplateList templates;

        private string openFile = "";

        /// <summary>
        /// dragging arms a template drag between mouse-down and mouse-move, while isDragging is
        /// true only while an adorner is shown.
        /// </summary>
        private bool dragging = false;
        private FrameworkElement _dragScope;
        private bool isDragging = false;
        private DragAdorner adorner;
        /// <summary>
        /// Holds the scope's previous AllowDrop between StartDragAdorner and StopDragAdorner.
        /// </summary>
        private bool _previousDrop;
        /// <summary>
        /// True while a StartDragInProcAdorner drag is showing, whose own method does the clean-up.
        /// </summary>
        private bool weStartedDrag = false;
        /// <summary>
        /// Set by DragScope_DragLeave; the next QueryContinueDrag then cancels the drag.
        /// </summary>
        private bool dragHasLeftScope = false;

        private static string filenameToLoadOnRun = "";
        private static Window1 instance = null;

        /// <summary>
        /// Saved on the first glass enable, so disabling composition can restore the original look.
        /// </summary>
        private System.Windows.Media.Brush originalBackgroundBrush = null;
        private System.Windows.Media.Brush originalOutsideDockPanelBrush = null;
        private System.Windows.Media.Color originalBackgroundColor;

        /// <summary>
        /// The instance field keeps the chosen language folder; the static copy is set only after
        /// the dictionary loads.
        /// </summary>
        private string _resource_lang;
        public static string Resource_lang;

        #endregion

        /// <summary>
        /// Static, so it is initialized before the instance field that builds the licensing object
        /// from its parent folder.
        /// </summary>
        private static DirectoryInfo mBaseDirectory = 
            new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory );
    }
}
