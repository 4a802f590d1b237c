/*
 * Shows a modal four-tab dialog that edits a PluginSettings object and lets the user load surveyed
 * pile points, either from an SDR file or by picking points and blocks in the active AutoCAD
 * drawing. Loaded points are grouped by GeometryCore.ClusterPoints into PileCluster objects, which
 * are listed in a checkable tree. Without a valid license, only five pile nodes may be checked at
 * a time. When OK is pressed, the control values are written back into Settings, the checked tree
 * nodes are rebuilt into the Clusters list the caller reads, and Settings.Save runs. The form also
 * exports design object coordinates to a text file and activates a license key against the
 * hardware ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace TorbeRel
{
    public class SettingsForm : Form
    {
        private TabControl tabControl = null!;
        private TabPage tabStart = null!;
        private GroupBox gbParams = null!;
        private Label lblPileType = null!;
        private ComboBox cmbPileType = null!;
        private Label lblSize = null!;
        private ComboBox cmbSize = null!;
        private Label lblScale = null!;
        private ComboBox cmbScale = null!;
        private Label lblTH = null!;
        private TextBox txtTextHeight = null!;

        private GroupBox gbBase = null!;
        private RadioButton rbBlock = null!;
        private RadioButton rbPolyline = null!;
        private RadioButton rbPoint = null!;
        private RadioButton rbCircle = null!;
        private Button btnExport = null!;

        private GroupBox gbDraw = null!;
        private CheckBox cbProjectPoints = null!;
        private CheckBox cbSquare = null!;
        private CheckBox cbCenter = null!;
        private CheckBox cbDeviations = null!;
        private CheckBox cbHeightDeviations = null!;
        private CheckBox cbSurveyPoints = null!;

        private TabPage tabSdr = null!;
        private GroupBox gbSource = null!;
        private RadioButton rbSdrSource = null!;
        private RadioButton rbDrawingSource = null!;

        private GroupBox gbSdrFile = null!;
        private Label lblFile = null!;
        private TextBox txtFile = null!;
        private Button btnBrowse = null!;
        private Label lblSdrContent = null!;
        private ComboBox cmbSdrContent = null!;

        private Button btnSelectPoints = null!;
        private TreeView treeViewPiles = null!;

        private TabPage tabLayers = null!;
        private GroupBox gbLayers = null!;
        private Label lblLPoints = null!;
        private TextBox txtLayerPoints = null!;
        private Label lblLPiles = null!;
        private TextBox txtLayerPiles = null!;
        private Label lblLDevs = null!;
        private TextBox txtLayerDeviations = null!;
        private Label lblLProj = null!;
        private TextBox txtLayerProjectPoints = null!;

        private GroupBox gbArrows = null!;
        private Label lblArrLen = null!;
        private TextBox txtArrowLengthMm = null!;
        private Label lblArrLenTip = null!;
        private Label lblArrHead = null!;
        private TextBox txtArrowHeadMm = null!;
        private Label lblArrHeadTip = null!;
        private Label lblArrAng = null!;
        private TextBox txtArrowAngle = null!;
        private Label lblArrAngTip = null!;

        private TabPage tabLicense = null!;
        private GroupBox gbLic = null!;
        private Label lblHwId = null!;
        private TextBox txtHwId = null!;
        private Label lblKey = null!;
        private TextBox txtLicenseKey = null!;
        private Button btnActivate = null!;
        private Label lblLicenseStatus = null!;
        private GroupBox gbBuy = null!;
        private Label lblBuyText = null!;

        private Button btnOk = null!;
        private Button btnCancel = null!;

        /// <summary>
        /// With the second constructor, the caller's PluginSettings object itself is edited, so it
        /// receives the values written by BtnOk_Click and BtnActivate_Click.
        /// </summary>
        public PluginSettings Settings { get; private set; } = null!;
        /// <summary>
        /// After OK, Clusters holds only the piles and points left checked in the tree. Before
        /// that, it holds every cluster from the last load.
        /// </summary>
        public List<PileCluster> Clusters { get; private set; } = new List<PileCluster>();
        /// <summary>
        /// The unclustered list from the last SDR parse or drawing pick. Tree checks do not filter
        /// it.
        /// </summary>
        public List<SdrPoint> RawPoints { get; private set; } = new List<SdrPoint>();
        /// <summary>
        /// Number of clusters with exactly one point, recomputed on each load: clusters of sizes 4,
        /// 1, 4, 1 give 2.
        /// </summary>
        public int ErrorCount { get; private set; } = 0;

        /// <summary>
        /// Starts from a fresh PluginSettings and sets no pile type or SDR content index, and loads
        /// no preview.
        /// </summary>
        public SettingsForm()
        {
            Settings = new PluginSettings();
            InitializeComponent();
            LoadSettingsValues();
        }

        public SettingsForm(PluginSettings settings)
        {
            Settings = settings;
            InitializeComponent();
            LoadSettingsValues();

            // Assigning the index raises CmbPileType_SelectedIndexChanged, which fills the size
            // list and reselects the saved size. This must run after InitializeComponent, which
            // attaches that handler.
            cmbPileType.SelectedIndex = Settings.PileType;
            cmbSdrContent.SelectedIndex = Settings.SdrContentType;
            // Runs the content rule directly, so the height-deviation checkbox matches the stored
            // content type even if the assignment above raised no event.
            CmbSdrContent_SelectedIndexChanged(null, null);

            // Attached after LoadSettingsValues has set the initial enabled states. Both radio
            // buttons share gbSource, so picking the drawing source also unchecks rbSdrSource and
            // raises this handler; one handler covers both directions.
            rbSdrSource.CheckedChanged += (s, e) =>
            {
                bool isSdr = rbSdrSource.Checked;
                gbSdrFile.Enabled = isSdr;
                btnSelectPoints.Enabled = !isSdr;
            };

            // Previews the stored SDR file only when the source is the file (type 0), a path is
            // stored and a working database exists. Any exception here is swallowed so the dialog
            // still opens.
            try
            {
                if (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase != null)
                {
                    if (Settings.SurveySourceType == 0)
                    {
                        if (!string.IsNullOrEmpty(Settings.SdrFilePath))
                        {
                            ParsePreview(Settings.SdrFilePath);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies Settings into the controls. It only reads Settings; values go back only in
        /// BtnOk_Click.
        /// </summary>
        private void LoadSettingsValues()
        {
            if (Settings == null) return;

            // Formatted with the current culture, so the box may show a comma separator.
            // BtnOk_Click turns commas into points before parsing.
            txtTextHeight.Text = Settings.BaseTextHeight.ToString("0.0");

            // A BaseType outside these four values leaves all four radio buttons unchecked.
            rbBlock.Checked = Settings.BaseType == BasePointType.Block;
            rbPolyline.Checked = Settings.BaseType == BasePointType.Polyline;
            rbPoint.Checked = Settings.BaseType == BasePointType.Point;
            rbCircle.Checked = Settings.BaseType == BasePointType.Circle;

            cbProjectPoints.Checked = Settings.DrawProjectPoints;
            cbSquare.Checked = Settings.DrawSquare;
            cbCenter.Checked = Settings.DrawCenter;
            cbDeviations.Checked = Settings.DrawDeviations;
            cbHeightDeviations.Checked = Settings.DrawHeightDeviations;
            cbSurveyPoints.Checked = Settings.DrawSurveyPoints;

            txtFile.Text = Settings.SdrFilePath;

            txtLayerPoints.Text = Settings.LayerPoints;
            txtLayerPiles.Text = Settings.LayerPiles;
            txtLayerDeviations.Text = Settings.LayerDeviations;
            txtLayerProjectPoints.Text = Settings.LayerProjectPoints;

            txtArrowLengthMm.Text = Settings.ArrowLengthMm.ToString("0.0");
            txtArrowHeadMm.Text = Settings.ArrowHeadMm.ToString("0.0");
            // Stored in radians and shown in degrees rounded to one decimal: 2.8798 rad shows as
            // 165.
            txtArrowAngle.Text = Math.Round(Settings.ArrowAngleRad * 180.0 / Math.PI, 1).ToString();

            txtLicenseKey.Text = Settings.LicenseKey;

            // GetScaleIndex maps an unlisted scale to the 1:200 entry.
            cmbScale.SelectedIndex = GetScaleIndex(Settings.SelectedScale);
            // Source type 0 enables the file group and 1 enables the drawing-pick button.
            rbSdrSource.Checked = Settings.SurveySourceType == 0;
            rbDrawingSource.Checked = Settings.SurveySourceType == 1;
            gbSdrFile.Enabled = Settings.SurveySourceType == 0;
            btnSelectPoints.Enabled = Settings.SurveySourceType == 1;

            // The hardware ID is filled in first, because UpdateLicenseStatusLabel validates
            // against the text in txtHwId. If fetching it throws, the status label is never set
            // and the box shows an error text instead.
            try
            {
                txtHwId.Text = LicenseManager.GetHardwareId();
                UpdateLicenseStatusLabel();
            }
            catch
            {
                txtHwId.Text = "ОШИБКА ПОЛУЧЕНИЯ ID";
            }
        }

        /// <summary>
        /// Builds every control in code with fixed pixel positions: four tabs (parameters, survey,
        /// layers and arrows, license) plus the Build and Cancel buttons below them. Layout is
        /// suspended while children are added and resumed at the end. The two bottom buttons carry
        /// DialogResult values and are the form's AcceptButton and CancelButton, so Enter runs
        /// BtnOk_Click and then closes with OK. The height-deviation checkbox starts hidden.
        /// Handlers are attached here, so later property assignments raise them.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new TabControl();
            this.tabStart = new TabPage();
            this.gbParams = new GroupBox();
            this.lblPileType = new Label();
            this.cmbPileType = new ComboBox();
            this.lblSize = new Label();
            this.cmbSize = new ComboBox();
            this.lblScale = new Label();
            this.cmbScale = new ComboBox();
            this.lblTH = new Label();
            this.txtTextHeight = new TextBox();

            this.gbBase = new GroupBox();
            this.rbBlock = new RadioButton();
            this.rbPolyline = new RadioButton();
            this.rbPoint = new RadioButton();
            this.rbCircle = new RadioButton();
            this.btnExport = new Button();

            this.gbDraw = new GroupBox();
            this.cbProjectPoints = new CheckBox();
            this.cbSquare = new CheckBox();
            this.cbCenter = new CheckBox();
            this.cbDeviations = new CheckBox();
            this.cbHeightDeviations = new CheckBox();
            this.cbSurveyPoints = new CheckBox();

            this.tabSdr = new TabPage();
            this.gbSource = new GroupBox();
            this.rbSdrSource = new RadioButton();
            this.rbDrawingSource = new RadioButton();

            this.gbSdrFile = new GroupBox();
            this.lblFile = new Label();
            this.txtFile = new TextBox();
            this.btnBrowse = new Button();
            this.lblSdrContent = new Label();
            this.cmbSdrContent = new ComboBox();

            this.btnSelectPoints = new Button();
            this.treeViewPiles = new TreeView();

            this.tabLayers = new TabPage();
            this.gbLayers = new GroupBox();
            this.lblLPoints = new Label();
            this.txtLayerPoints = new TextBox();
            this.lblLPiles = new Label();
            this.txtLayerPiles = new TextBox();
            this.lblLDevs = new Label();
            this.txtLayerDeviations = new TextBox();
            this.lblLProj = new Label();
            this.txtLayerProjectPoints = new TextBox();

            this.gbArrows = new GroupBox();
            this.lblArrLen = new Label();
            this.txtArrowLengthMm = new TextBox();
            this.lblArrLenTip = new Label();
            this.lblArrHead = new Label();
            this.txtArrowHeadMm = new TextBox();
            this.lblArrHeadTip = new Label();
            this.lblArrAng = new Label();
            this.txtArrowAngle = new TextBox();
            this.lblArrAngTip = new Label();

            this.tabLicense = new TabPage();
            this.gbLic = new GroupBox();
            this.lblHwId = new Label();
            this.txtHwId = new TextBox();
            this.lblKey = new Label();
            this.txtLicenseKey = new TextBox();
            this.btnActivate = new Button();
            this.lblLicenseStatus = new Label();
            this.gbBuy = new GroupBox();
            this.lblBuyText = new Label();

            this.btnOk = new Button();
            this.btnCancel = new Button();

            this.tabControl.SuspendLayout();
            this.tabStart.SuspendLayout();
            this.gbParams.SuspendLayout();
            this.gbBase.SuspendLayout();
            this.gbDraw.SuspendLayout();
            this.tabSdr.SuspendLayout();
            this.gbSource.SuspendLayout();
            this.gbSdrFile.SuspendLayout();
            this.tabLayers.SuspendLayout();
            this.gbLayers.SuspendLayout();
            this.gbArrows.SuspendLayout();
            this.tabLicense.SuspendLayout();
            this.gbLic.SuspendLayout();
            this.gbBuy.SuspendLayout();
            this.SuspendLayout();

            // tabControl
            this.tabControl.Controls.Add(this.tabStart);
            this.tabControl.Controls.Add(this.tabSdr);
            this.tabControl.Controls.Add(this.tabLayers);
            this.tabControl.Controls.Add(this.tabLicense);
            this.tabControl.Left = 10;
            this.tabControl.Top = 10;
            this.tabControl.Width = 495;
            this.tabControl.Height = 360;

            // tabStart
            this.tabStart.Controls.Add(this.gbParams);
            this.tabStart.Controls.Add(this.gbBase);
            this.tabStart.Controls.Add(this.gbDraw);
            this.tabStart.Text = "Параметры";
            this.tabStart.Padding = new Padding(10);

            // gbParams
            this.gbParams.Controls.Add(this.lblPileType);
            this.gbParams.Controls.Add(this.cmbPileType);
            this.gbParams.Controls.Add(this.lblSize);
            this.gbParams.Controls.Add(this.cmbSize);
            this.gbParams.Controls.Add(this.lblScale);
            this.gbParams.Controls.Add(this.cmbScale);
            this.gbParams.Controls.Add(this.lblTH);
            this.gbParams.Controls.Add(this.txtTextHeight);
            this.gbParams.Text = "Параметры свай";
            this.gbParams.Left = 10;
            this.gbParams.Top = 5;
            this.gbParams.Width = 465;
            this.gbParams.Height = 95;

            this.lblPileType.Text = "Тип сваи:";
            this.lblPileType.Left = 10;
            this.lblPileType.Top = 25;
            this.lblPileType.Width = 70;

            this.cmbPileType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbPileType.Items.AddRange(new object[] { "Квадратные ж/б", "Круглые металл.", "Круглые ж/б" });
            this.cmbPileType.Left = 80;
            this.cmbPileType.Top = 22;
            this.cmbPileType.Width = 115;
            this.cmbPileType.SelectedIndexChanged += new EventHandler(CmbPileType_SelectedIndexChanged);

            this.lblSize.Text = "Размер:";
            this.lblSize.Left = 205;
            this.lblSize.Top = 25;
            this.lblSize.Width = 50;

            this.cmbSize.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbSize.Left = 255;
            this.cmbSize.Top = 22;
            this.cmbSize.Width = 75;

            this.lblScale.Text = "Масштаб:";
            this.lblScale.Left = 330;
            this.lblScale.Top = 25;
            this.lblScale.Width = 65;

            this.cmbScale.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbScale.Items.AddRange(new object[] { "1:50", "1:100", "1:200", "1:500" });
            this.cmbScale.Left = 395;
            this.cmbScale.Top = 22;
            this.cmbScale.Width = 60;

            this.lblTH.Text = "Высота текста (мм):";
            this.lblTH.Left = 10;
            this.lblTH.Top = 60;
            this.lblTH.Width = 120;

            this.txtTextHeight.Left = 130;
            this.txtTextHeight.Top = 57;
            this.txtTextHeight.Width = 55;

            // gbBase
            this.gbBase.Controls.Add(this.rbBlock);
            this.gbBase.Controls.Add(this.rbPolyline);
            this.gbBase.Controls.Add(this.rbPoint);
            this.gbBase.Controls.Add(this.rbCircle);
            this.gbBase.Controls.Add(this.btnExport);
            this.gbBase.Text = "Тип проектной базы";
            this.gbBase.Left = 10;
            this.gbBase.Top = 105;
            this.gbBase.Width = 465;
            this.gbBase.Height = 110;

            this.rbBlock.Text = "Блоки";
            this.rbBlock.Left = 15;
            this.rbBlock.Top = 20;
            this.rbBlock.Width = 100;

            this.rbPolyline.Text = "Полилинии";
            this.rbPolyline.Left = 15;
            this.rbPolyline.Top = 45;
            this.rbPolyline.Width = 100;

            this.rbPoint.Text = "Точки";
            this.rbPoint.Left = 240;
            this.rbPoint.Top = 20;
            this.rbPoint.Width = 100;

            this.rbCircle.Text = "Круги";
            this.rbCircle.Left = 240;
            this.rbCircle.Top = 45;
            this.rbCircle.Width = 100;

            this.btnExport.Text = "Экспорт координат базы...";
            this.btnExport.Left = 15;
            this.btnExport.Top = 75;
            this.btnExport.Width = 435;
            this.btnExport.Click += new EventHandler(this.BtnExport_Click);

            // gbDraw
            this.gbDraw.Controls.Add(this.cbProjectPoints);
            this.gbDraw.Controls.Add(this.cbSquare);
            this.gbDraw.Controls.Add(this.cbCenter);
            this.gbDraw.Controls.Add(this.cbDeviations);
            this.gbDraw.Controls.Add(this.cbHeightDeviations);
            this.gbDraw.Controls.Add(this.cbSurveyPoints);
            this.gbDraw.Text = "Элементы отрисовки";
            this.gbDraw.Left = 10;
            this.gbDraw.Top = 220;
            this.gbDraw.Width = 465;
            this.gbDraw.Height = 100;

            this.cbProjectPoints.Text = "Точки проектных свай";
            this.cbProjectPoints.Left = 15;
            this.cbProjectPoints.Top = 20;
            this.cbProjectPoints.Width = 210;

            this.cbSquare.Text = "Контур фактической сваи";
            this.cbSquare.Left = 15;
            this.cbSquare.Top = 45;
            this.cbSquare.Width = 210;

            this.cbCenter.Text = "Точка центра фактической сваи";
            this.cbCenter.Left = 15;
            this.cbCenter.Top = 70;
            this.cbCenter.Width = 210;

            this.cbDeviations.Text = "Стрелки отклонений";
            this.cbDeviations.Left = 240;
            this.cbDeviations.Top = 20;
            this.cbDeviations.Width = 210;

            this.cbHeightDeviations.Text = "Высотные отклонения (Z)";
            this.cbHeightDeviations.Visible = false;
            this.cbHeightDeviations.Left = 240;
            this.cbHeightDeviations.Top = 45;
            this.cbHeightDeviations.Width = 210;

            this.cbSurveyPoints.Text = "Точки фактической съемки";
            this.cbSurveyPoints.Left = 240;
            this.cbSurveyPoints.Top = 70;
            this.cbSurveyPoints.Width = 210;

            // tabSdr
            this.tabSdr.Controls.Add(this.gbSource);
            this.tabSdr.Controls.Add(this.gbSdrFile);
            this.tabSdr.Controls.Add(this.btnSelectPoints);
            this.tabSdr.Controls.Add(this.treeViewPiles);
            this.tabSdr.Text = "Съёмка";
            this.tabSdr.Padding = new Padding(10);

            // gbSource
            this.gbSource.Controls.Add(this.rbSdrSource);
            this.gbSource.Controls.Add(this.rbDrawingSource);
            this.gbSource.Text = "Источник съемки";
            this.gbSource.Left = 10;
            this.gbSource.Top = 5;
            this.gbSource.Width = 465;
            this.gbSource.Height = 50;

            this.rbSdrSource.Text = "Файл SDR";
            this.rbSdrSource.Left = 15;
            this.rbSdrSource.Top = 20;
            this.rbSdrSource.Width = 150;

            this.rbDrawingSource.Text = "Точки на чертеже";
            this.rbDrawingSource.Left = 240;
            this.rbDrawingSource.Top = 20;
            this.rbDrawingSource.Width = 150;

            // gbSdrFile
            this.gbSdrFile.Controls.Add(this.lblFile);
            this.gbSdrFile.Controls.Add(this.txtFile);
            this.gbSdrFile.Controls.Add(this.btnBrowse);
            this.gbSdrFile.Controls.Add(this.lblSdrContent);
            this.gbSdrFile.Controls.Add(this.cmbSdrContent);
            this.gbSdrFile.Text = "Выбор и структура файла";
            this.gbSdrFile.Left = 10;
            this.gbSdrFile.Top = 60;
            this.gbSdrFile.Width = 465;
            this.gbSdrFile.Height = 95;

            this.lblFile.Text = "SDR файл:";
            this.lblFile.Left = 10;
            this.lblFile.Top = 25;
            this.lblFile.Width = 70;

            this.txtFile.ReadOnly = true;
            this.txtFile.Left = 80;
            this.txtFile.Top = 22;
            this.txtFile.Width = 295;

            this.btnBrowse.Text = "Обзор...";
            this.btnBrowse.Left = 380;
            this.btnBrowse.Top = 20;
            this.btnBrowse.Width = 80;
            this.btnBrowse.Click += new EventHandler(this.BtnBrowse_Click);

            this.lblSdrContent.Text = "Содержимое:";
            this.lblSdrContent.Left = 10;
            this.lblSdrContent.Top = 60;
            this.lblSdrContent.Width = 85;

            this.cmbSdrContent.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbSdrContent.Items.AddRange(new object[] { 
                "Точки граней (плановые отклонения)", 
                "Точки граней по верху сваи (план + высотка)", 
                "Точки центров по верху сваи (план + высотка)" 
            });
            this.cmbSdrContent.Left = 95;
            this.cmbSdrContent.Top = 57;
            this.cmbSdrContent.Width = 365;
            this.cmbSdrContent.SelectedIndexChanged += new EventHandler(this.CmbSdrContent_SelectedIndexChanged);

            // btnSelectPoints
            this.btnSelectPoints.Text = "Выбрать точки на чертеже...";
            this.btnSelectPoints.Left = 10;
            this.btnSelectPoints.Top = 160;
            this.btnSelectPoints.Width = 465;
            this.btnSelectPoints.Height = 30;
            this.btnSelectPoints.Click += new EventHandler(this.BtnSelectPoints_Click);

            // treeViewPiles
            this.treeViewPiles.CheckBoxes = true;
            this.treeViewPiles.Left = 10;
            this.treeViewPiles.Top = 195;
            this.treeViewPiles.Width = 465;
            this.treeViewPiles.Height = 125;
            this.treeViewPiles.AfterCheck += new TreeViewEventHandler(this.TreeView_AfterCheck);

            // tabLayers
            this.tabLayers.Controls.Add(this.gbLayers);
            this.tabLayers.Controls.Add(this.gbArrows);
            this.tabLayers.Text = "Слои и Стрелки";
            this.tabLayers.Padding = new Padding(10);

            // gbLayers
            this.gbLayers.Controls.Add(this.lblLPoints);
            this.gbLayers.Controls.Add(this.txtLayerPoints);
            this.gbLayers.Controls.Add(this.lblLPiles);
            this.gbLayers.Controls.Add(this.txtLayerPiles);
            this.gbLayers.Controls.Add(this.lblLDevs);
            this.gbLayers.Controls.Add(this.txtLayerDeviations);
            this.gbLayers.Controls.Add(this.lblLProj);
            this.gbLayers.Controls.Add(this.txtLayerProjectPoints);
            this.gbLayers.Text = "Имена слоев в чертеже";
            this.gbLayers.Left = 10;
            this.gbLayers.Top = 10;
            this.gbLayers.Width = 465;
            this.gbLayers.Height = 150;

            this.lblLPoints.Text = "Точки центра:";
            this.lblLPoints.Left = 15;
            this.lblLPoints.Top = 25;
            this.lblLPoints.Width = 110;
            this.txtLayerPoints.Left = 130;
            this.txtLayerPoints.Top = 22;
            this.txtLayerPoints.Width = 310;

            this.lblLPiles.Text = "Контуры свай:";
            this.lblLPiles.Left = 15;
            this.lblLPiles.Top = 55;
            this.lblLPiles.Width = 110;
            this.txtLayerPiles.Left = 130;
            this.txtLayerPiles.Top = 52;
            this.txtLayerPiles.Width = 310;

            this.lblLDevs.Text = "Отклонения:";
            this.lblLDevs.Left = 15;
            this.lblLDevs.Top = 85;
            this.lblLDevs.Width = 110;
            this.txtLayerDeviations.Left = 130;
            this.txtLayerDeviations.Top = 82;
            this.txtLayerDeviations.Width = 310;

            this.lblLProj.Text = "Проектные точки:";
            this.lblLProj.Left = 15;
            this.lblLProj.Top = 115;
            this.lblLProj.Width = 110;
            this.txtLayerProjectPoints.Left = 130;
            this.txtLayerProjectPoints.Top = 112;
            this.txtLayerProjectPoints.Width = 310;

            // gbArrows
            this.gbArrows.Controls.Add(this.lblArrLen);
            this.gbArrows.Controls.Add(this.txtArrowLengthMm);
            this.gbArrows.Controls.Add(this.lblArrLenTip);
            this.gbArrows.Controls.Add(this.lblArrHead);
            this.gbArrows.Controls.Add(this.txtArrowHeadMm);
            this.gbArrows.Controls.Add(this.lblArrHeadTip);
            this.gbArrows.Controls.Add(this.lblArrAng);
            this.gbArrows.Controls.Add(this.txtArrowAngle);
            this.gbArrows.Controls.Add(this.lblArrAngTip);
            this.gbArrows.Text = "Размеры стрелок";
            this.gbArrows.Left = 10;
            this.gbArrows.Top = 170;
            this.gbArrows.Width = 465;
            this.gbArrows.Height = 140;

            this.lblArrLen.Text = "Длина стрелки (мм):";
            this.lblArrLen.Left = 15;
            this.lblArrLen.Top = 25;
            this.lblArrLen.Width = 150;
            this.txtArrowLengthMm.Left = 170;
            this.txtArrowLengthMm.Top = 22;
            this.txtArrowLengthMm.Width = 80;
            this.lblArrLenTip.Text = "(на листе, по умолчанию: 6.0)";
            this.lblArrLenTip.ForeColor = Color.Gray;
            this.lblArrLenTip.Left = 260;
            this.lblArrLenTip.Top = 25;
            this.lblArrLenTip.Width = 190;

            this.lblArrHead.Text = "Длина наконечника (мм):";
            this.lblArrHead.Left = 15;
            this.lblArrHead.Top = 55;
            this.lblArrHead.Width = 150;
            this.txtArrowHeadMm.Left = 170;
            this.txtArrowHeadMm.Top = 52;
            this.txtArrowHeadMm.Width = 80;
            this.lblArrHeadTip.Text = "(на листе, по умолчанию: 2.0)";
            this.lblArrHeadTip.ForeColor = Color.Gray;
            this.lblArrHeadTip.Left = 260;
            this.lblArrHeadTip.Top = 55;
            this.lblArrHeadTip.Width = 190;

            this.lblArrAng.Text = "Угол наконечника (град):";
            this.lblArrAng.Left = 15;
            this.lblArrAng.Top = 85;
            this.lblArrAng.Width = 150;
            this.txtArrowAngle.Left = 170;
            this.txtArrowAngle.Top = 82;
            this.txtArrowAngle.Width = 80;
            this.lblArrAngTip.Text = "(по умолчанию: 165)";
            this.lblArrAngTip.ForeColor = Color.Gray;
            this.lblArrAngTip.Left = 260;
            this.lblArrAngTip.Top = 85;
            this.lblArrAngTip.Width = 190;

            // tabLicense
            this.tabLicense.Controls.Add(this.gbLic);
            this.tabLicense.Controls.Add(this.gbBuy);
            this.tabLicense.Text = "Лицензия";
            this.tabLicense.Padding = new Padding(10);

            this.gbLic.Controls.Add(this.lblHwId);
            this.gbLic.Controls.Add(this.txtHwId);
            this.gbLic.Controls.Add(this.lblKey);
            this.gbLic.Controls.Add(this.txtLicenseKey);
            this.gbLic.Controls.Add(this.btnActivate);
            this.gbLic.Controls.Add(this.lblLicenseStatus);
            this.gbLic.Text = "Лицензирование";
            this.gbLic.Left = 10;
            this.gbLic.Top = 10;
            this.gbLic.Width = 465;
            this.gbLic.Height = 170;

            this.lblHwId.Text = "Код оборудования (Hardware ID):";
            this.lblHwId.Left = 15;
            this.lblHwId.Top = 25;
            this.lblHwId.Width = 220;

            this.txtHwId.ReadOnly = true;
            this.txtHwId.Left = 15;
            this.txtHwId.Top = 45;
            this.txtHwId.Width = 430;

            this.lblKey.Text = "Лицензионный ключ:";
            this.lblKey.Left = 15;
            this.lblKey.Top = 85;
            this.lblKey.Width = 150;

            this.txtLicenseKey.Left = 15;
            this.txtLicenseKey.Top = 105;
            this.txtLicenseKey.Width = 300;

            this.btnActivate.Text = "Активировать";
            this.btnActivate.Left = 325;
            this.btnActivate.Top = 103;
            this.btnActivate.Width = 120;
            this.btnActivate.Click += new EventHandler(this.BtnActivate_Click);

            this.lblLicenseStatus.Left = 15;
            this.lblLicenseStatus.Top = 140;
            this.lblLicenseStatus.Width = 430;
            this.lblLicenseStatus.Height = 20;

            // gbBuy
            this.gbBuy.Controls.Add(this.lblBuyText);
            this.gbBuy.Text = "Покупка";
            this.gbBuy.Left = 10;
            this.gbBuy.Top = 190;
            this.gbBuy.Width = 465;
            this.gbBuy.Height = 95;

            this.lblBuyText.Text = "Для коммерческого использования необходимо приобрести лицензию. Лицензия привязывается к коду оборудования. По вопросам приобретения обращайтесь на почту: sales@vendor.example";
            this.lblBuyText.Left = 15;
            this.lblBuyText.Top = 20;
            this.lblBuyText.Width = 430;
            this.lblBuyText.Height = 60;

            // btnOk & Cancel
            this.btnOk.Text = "Построить";
            this.btnOk.Left = 325;
            this.btnOk.Top = 380;
            this.btnOk.Width = 85;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Click += new EventHandler(this.BtnOk_Click);

            this.btnCancel.Text = "Отмена";
            this.btnCancel.Left = 420;
            this.btnCancel.Top = 380;
            this.btnCancel.Width = 85;
            this.btnCancel.DialogResult = DialogResult.Cancel;

            // Form
            this.Text = "Конфигурация ПланФактГео";
            this.Width = 530;
            this.Height = 460;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;

            this.tabControl.ResumeLayout(false);
            this.tabStart.ResumeLayout(false);
            this.gbParams.ResumeLayout(false);
            this.gbBase.ResumeLayout(false);
            this.gbDraw.ResumeLayout(false);
            this.tabSdr.ResumeLayout(false);
            this.gbSource.ResumeLayout(false);
            this.gbSdrFile.ResumeLayout(false);
            this.tabLayers.ResumeLayout(false);
            this.gbLayers.ResumeLayout(false);
            this.gbArrows.ResumeLayout(false);
            this.tabLicense.ResumeLayout(false);
            this.gbLic.ResumeLayout(false);
            this.gbBuy.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Refills the size list for the pile type index: 0 gets "Авто" plus three square sizes, 1
        /// gets nine diameters, and any other index gets four diameters. It then reselects
        /// Settings.SelectedSizeStr by exact text and otherwise falls back to the first entry. For
        /// example, type 0 with "76" saved selects "Авто".
        /// </summary>
        private void CmbPileType_SelectedIndexChanged(object sender, EventArgs e)
        {
            cmbSize.Items.Clear();
            int pType = cmbPileType.SelectedIndex;
            if (pType == 0)
            {
                cmbSize.Items.AddRange(new object[] { "Авто", "300x300", "350x350", "400x400" });
            }
            else if (pType == 1)
            {
                cmbSize.Items.AddRange(new object[] { "57", "76", "89", "108", "133", "159", "219", "325", "426" });
            }
            else
            {
                cmbSize.Items.AddRange(new object[] { "400", "500", "600", "800" });
            }

            int targetIdx = cmbSize.FindStringExact(Settings.SelectedSizeStr);
            if (targetIdx >= 0)
                cmbSize.SelectedIndex = targetIdx;
            else
                cmbSize.SelectedIndex = 0;
        }

        /// <summary>
        /// Only content indexes 1 and 2 show the height-deviation checkbox, restoring its saved
        /// state. Index 0 hides it and clears the check, so BtnOk_Click stores false.
        /// </summary>
        private void CmbSdrContent_SelectedIndexChanged(object sender, EventArgs e)
        {
            int idx = cmbSdrContent.SelectedIndex;
            if (idx == 1 || idx == 2)
            {
                cbHeightDeviations.Visible = true;
                cbHeightDeviations.Checked = Settings.DrawHeightDeviations;
            }
            else
            {
                cbHeightDeviations.Visible = false;
                cbHeightDeviations.Checked = false;
            }
        }

        /// <summary>
        /// Set while TreeView_AfterCheck changes checks itself, so the AfterCheck events raised by
        /// those changes return at once instead of re-entering.
        /// </summary>
        private bool _updatingCheckState = false;

        /// <summary>
        /// Keeps pile and point checks consistent. Without a valid license, it caps checked pile
        /// (root) nodes at five.
        /// </summary>
        private void TreeView_AfterCheck(object? sender, TreeViewEventArgs e)
        {
            if (_updatingCheckState) return;
            try
            {
                _updatingCheckState = true;
                if (e.Node.Parent == null)
                {
                    // The count already includes this node. With five roots checked, checking a
                    // sixth gives 6 and is undone. The return still passes through finally, which
                    // clears the guard.
                    if (e.Node.Checked && !LicenseManager.IsLicenseValid())
                    {
                        int totalChecked = 0;
                        foreach (TreeNode rootNode in treeViewPiles.Nodes)
                        {
                            if (rootNode.Checked) totalChecked++;
                        }
                        if (totalChecked > 5)
                        {
                            e.Node.Checked = false;
                            MessageBox.Show("В демо-версии можно выбрать не более 5 свай за раз!", "Демо-версия", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }

                    // Points follow their pile, so checking or unchecking a pile selects or drops
                    // all its points.
                    foreach (TreeNode child in e.Node.Nodes)
                    {
                        child.Checked = e.Node.Checked;
                    }
                }
                else
                {
                    var parent = e.Node.Parent;
                    // Checking a point under an unchecked pile will check that pile, so the count
                    // here is taken before the change. With five piles checked, the point is
                    // refused because its pile would be the sixth.
                    if (e.Node.Checked && !parent.Checked)
                    {
                        if (!LicenseManager.IsLicenseValid())
                        {
                            int totalChecked = 0;
                            foreach (TreeNode rootNode in treeViewPiles.Nodes)
                            {
                                if (rootNode.Checked) totalChecked++;
                            }
                            if (totalChecked >= 5)
                            {
                                e.Node.Checked = false;
                                MessageBox.Show("В демо-версии можно выбрать не более 5 свай за раз!", "Демо-версия", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                        }
                    }

                    // A pile stays checked exactly when at least one of its points is checked;
                    // unchecking the last point unchecks the pile.
                    bool anyChecked = false;
                    foreach (TreeNode child in parent.Nodes)
                    {
                        if (child.Checked)
                        {
                            anyChecked = true;
                            break;
                        }
                    }
                    parent.Checked = anyChecked;
                }
            }
            finally
            {
                _updatingCheckState = false;
            }
        }

        /// <summary>
        /// Lets the user select POINT and INSERT entities, reads each position in a read
        /// transaction, and replaces RawPoints, Clusters and ErrorCount with the result. An
        /// exception raised before the new lists are assigned is shown in a message box and leaves
        /// the earlier data in place.
        /// </summary>
        private void BtnSelectPoints_Click(object? sender, EventArgs e)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                var ed = doc.Editor;
                Database db = doc.Database;

                var opts = new PromptSelectionOptions();
                opts.MessageForAdding = "\nВыберите фактические точки съемки на чертеже (точки, блоки): ";
                // The DXF start-type filter limits the selection to POINT and INSERT entities.
                var filter = new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT") });

                // StartUserInteraction hides this form so the user can pick in the drawing, and
                // restores it when disposed.
                using (ed.StartUserInteraction(this))
                {
                    var res = ed.GetSelection(opts, filter);
                    if (res.Status == PromptStatus.OK)
                    {
                        var extractedPoints = new List<SdrPoint>();
                        // Points are named 1, 2, 3 in selection order. Skipped entities do not use
                        // up a number.
                        int counter = 1;
                        using (doc.LockDocument())
                        {
                            using (Transaction trans = db.TransactionManager.StartTransaction())
                            {
                                foreach (ObjectId id in res.Value.GetObjectIds())
                                {
                                    Entity ent = (Entity)trans.GetObject(id, OpenMode.ForRead);
                                    Point3d pos = new Point3d();
                                    if (ent is DBPoint dbp) pos = dbp.Position;
                                    else if (ent is BlockReference bref) pos = bref.Position;
                                    else continue;

                                    extractedPoints.Add(new SdrPoint { Name = counter.ToString(), X = pos.X, Y = pos.Y, Z = pos.Z });
                                    counter++;
                                }
                                trans.Commit();
                            }
                        }

                        this.RawPoints = extractedPoints;
                        // Uses the same 0.5 argument as ParsePreview, so both sources are
                        // clustered the same way.
                        this.Clusters = GeometryCore.ClusterPoints(this.RawPoints, 0.5);
                        this.ErrorCount = 0;
                        foreach (var cluster in this.Clusters)
                        {
                            if (cluster.Points.Count == 1) this.ErrorCount++;
                        }

                        ed.WriteMessage($"\n[ПланФактГео] Считано точек с чертежа: {this.RawPoints.Count}. Сформировано свай: {this.Clusters.Count} (из них одиночных: {this.ErrorCount}).\n");
                        // The tree is rebuilt only after an OK selection; a cancelled prompt keeps
                        // the previous list.
                        UpdateTreeView();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при выборе точек: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes one "X,Y,Z" line per selected design object. The position is the block insertion
        /// point, the point position, the circle center, or for a lightweight polyline the mean of
        /// its vertices at the polyline elevation. Objects that yield no position are skipped, and
        /// nothing is written if the save dialog is cancelled.
        /// </summary>
        private void BtnExport_Click(object? sender, EventArgs e)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                var ed = doc.Editor;
                Database db = doc.Database;

                var opts = new PromptSelectionOptions();
                opts.MessageForAdding = "\nВыберите проектные объекты (блоки, точки, полилинии, круги) для экспорта: ";
                var filter = new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT,POINT,LWPOLYLINE,CIRCLE") });

                using (ed.StartUserInteraction(this))
                {
                    var res = ed.GetSelection(opts, filter);
                    if (res.Status == PromptStatus.OK)
                    {
                        var exportedLines = new List<string>();
                        using (doc.LockDocument())
                        {
                            using (Transaction trans = db.TransactionManager.StartTransaction())
                            {
                                foreach (ObjectId id in res.Value.GetObjectIds())
                                {
                                    Entity ent = (Entity)trans.GetObject(id, OpenMode.ForRead);
                                    Point3d pos = new Point3d();
                                    bool success = false;

                                    if (ent is BlockReference bref)
                                    {
                                        pos = bref.Position;
                                        success = true;
                                    }
                                    else if (ent is DBPoint dbp)
                                    {
                                        pos = dbp.Position;
                                        success = true;
                                    }
                                    else if (ent is Circle circ)
                                    {
                                        pos = circ.Center;
                                        success = true;
                                    }
                                    else if (ent is Polyline pl)
                                    {
                                        // Polylines with fewer than two vertices are skipped. The
                                        // position is the plain vertex average: vertices (0,0),
                                        // (2,0), (2,2), (0,2) give (1,1).
                                        int nV = pl.NumberOfVertices;
                                        if (nV >= 2)
                                        {
                                            double sumX = 0;
                                            double sumY = 0;
                                            for (int i = 0; i < nV; i++)
                                            {
                                                Point2d pt = pl.GetPoint2dAt(i);
                                                sumX += pt.X;
                                                sumY += pt.Y;
                                            }
                                            pos = new Point3d(sumX / nV, sumY / nV, pl.Elevation);
                                            success = true;
                                        }
                                    }

                                    if (success)
                                    {
                                        // Invariant culture keeps the point as the decimal
                                        // separator, so the comma can serve as the field
                                        // separator: X 12.5 gives "12.500".
                                        string xStr = pos.X.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                                        string yStr = pos.Y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                                        string zStr = pos.Z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                                        exportedLines.Add(xStr + "," + yStr + "," + zStr);
                                    }
                                }
                                trans.Commit();
                            }
                        }

                        if (exportedLines.Count > 0)
                        {
                            using (SaveFileDialog sfd = new SaveFileDialog())
                            {
                                sfd.Filter = "Text Files (*.txt)|*.txt|CSV Files (*.csv)|*.csv";
                                sfd.Title = "Сохранить координаты экспорта";
                                if (sfd.ShowDialog() == DialogResult.OK)
                                {
                                    System.IO.File.WriteAllLines(sfd.FileName, exportedLines);
                                    MessageBox.Show($"Успешно экспортировано объектов: {exportedLines.Count}", "Экспорт", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Не удалось извлечь координаты из выбранных объектов.", "Экспорт", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при экспорте: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps a scale denominator to its cmbScale index, with 50, 100, 200 and 500 giving 0
        /// through 3. Any other value, such as 250, gives 2, the 1:200 entry. BtnOk_Click stores
        /// only one of these four values.
        /// </summary>
        private int GetScaleIndex(double scale)
        {
            if (scale == 50) return 0;
            if (scale == 100) return 1;
            if (scale == 200) return 2;
            if (scale == 500) return 3;
            return 2;
        }

        /// <summary>
        /// Shows the chosen path and previews it at once, so the tree reflects the new file before
        /// OK is pressed. Cancelling the dialog leaves the path and tree unchanged.
        /// </summary>
        private void BtnBrowse_Click(object? sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "SDR Files (*.sdr)|*.sdr";
                dialog.Title = "Выберите файл SDR";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    txtFile.Text = dialog.FileName;
                    ParsePreview(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Parses the SDR file into RawPoints and clusters them with the 0.5 argument. It counts
        /// single-point clusters into ErrorCount, reports the counts on the command line when a
        /// document is open, and rebuilds the tree.
        /// </summary>
        private void ParsePreview(string path)
        {
            try
            {
                RawPoints = SdrParser.ParseFile(path);
                Clusters = GeometryCore.ClusterPoints(RawPoints, 0.5);

                ErrorCount = 0;
                foreach (var cluster in Clusters)
                {
                    if (cluster.Points.Count == 1) ErrorCount++;
                }

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage($"\n[ПланФактГео] SDR успешно импортирован. Точек: {RawPoints.Count}, свай: {Clusters.Count} (из них одиночных: {ErrorCount}).\n");
                }

                UpdateTreeView();
            }
            catch (Exception ex)
            {
                // The previous file's piles would otherwise stay listed under the new path.
                RawPoints = new List<SdrPoint>();
                Clusters = new List<PileCluster>();
                ErrorCount = 0;
                UpdateTreeView();

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage("\n[ПланФактГео] Ошибка импорта SDR: " + ex.Message + "\n");
                }
            }
        }

        /// <summary>
        /// Rebuilds the tree from Clusters, with one root per cluster tagged with its PileCluster
        /// and one child per SdrPoint tagged with that point, which BtnOk_Click casts back. Without
        /// a valid license, only the first five roots start checked. Children copy their root's
        /// check.
        /// </summary>
        private void UpdateTreeView()
        {
            treeViewPiles.Nodes.Clear();
            if (Clusters == null || Clusters.Count == 0) return;

            int freeLimit = LicenseManager.IsLicenseValid() ? int.MaxValue : 5;
            int checkedCount = 0;

            // BeginUpdate suppresses redraws while nodes are added, and the finally block pairs it
            // with EndUpdate even if building a node throws.
            treeViewPiles.BeginUpdate();
            try
            {
                for (int i = 0; i < Clusters.Count; i++)
                {
                    var cluster = Clusters[i];
                    double sumX = 0;
                    double sumY = 0;
                    foreach (var p in cluster.Points)
                    {
                        sumX += p.X;
                        sumY += p.Y;
                    }
                    // The header position is the mean X and Y of cluster.Points: points (10,20)
                    // and (12,22) give "X:11.0, Y:21.0".
                    double avgX = sumX / cluster.Points.Count;
                    double avgY = sumY / cluster.Points.Count;

                    string headerText = $"Свая №{i + 1} (X:{avgX:0.0}, Y:{avgY:0.0}) [{cluster.Points.Count} т.]";
                    var pileNode = new TreeNode(headerText);
                    pileNode.Tag = cluster;

                    if (checkedCount < freeLimit)
                    {
                        pileNode.Checked = true;
                        checkedCount++;
                    }
                    else
                    {
                        pileNode.Checked = false;
                    }

                    // Child nodes come from SdrPoints, while the header average and point count
                    // use Points.
                    for (int j = 0; j < cluster.SdrPoints.Count; j++)
                    {
                        var tp = cluster.SdrPoints[j];
                        string childText = $"Т.{tp.Name} (Z:{tp.Z:0.00})";
                        var childNode = new TreeNode(childText);
                        childNode.Tag = tp;
                        childNode.Checked = pileNode.Checked;
                        pileNode.Nodes.Add(childNode);
                    }

                    treeViewPiles.Nodes.Add(pileNode);
                }
            }
            finally
            {
                treeViewPiles.EndUpdate();
            }
        }

        /// <summary>
        /// Checks the trimmed key against the displayed hardware ID. Only a matching key is stored
        /// and saved right away, whether or not the dialog later closes with OK. The status label
        /// is refreshed in both cases.
        /// </summary>
        private void BtnActivate_Click(object? sender, EventArgs e)
        {
            string key = txtLicenseKey.Text.Trim();
            if (LicenseManager.ValidateKey(txtHwId.Text, key))
            {
                Settings.LicenseKey = key;
                Settings.Save();
                MessageBox.Show("Лицензия успешно активирована! Спасибо за покупку.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Введен неверный лицензионный ключ!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            UpdateLicenseStatusLabel();
        }

        /// <summary>
        /// Status is computed from the hardware ID and key text boxes, not from the saved key. The
        /// label is refreshed only on load and after an activation attempt, so typing in the key
        /// box alone does not change it.
        /// </summary>
        private void UpdateLicenseStatusLabel()
        {
            bool valid = LicenseManager.ValidateKey(txtHwId.Text, txtLicenseKey.Text.Trim());
            if (valid)
            {
                lblLicenseStatus.Text = "Статус лицензии: АКТИВИРОВАНА (Полная версия)";
                lblLicenseStatus.ForeColor = System.Drawing.Color.DarkGreen;
                lblLicenseStatus.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            }
            else
            {
                lblLicenseStatus.Text = "Статус лицензии: ДЕМО-ВЕРСИЯ (лимит 5 свай)";
                lblLicenseStatus.ForeColor = System.Drawing.Color.DarkRed;
                lblLicenseStatus.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            }
        }

        /// <summary>
        /// Runs before the dialog closes with OK. It copies the controls back into Settings,
        /// rebuilds Clusters from the tree and saves Settings.
        /// </summary>
        private void BtnOk_Click(object? sender, EventArgs e)
        {
            Settings.SdrFilePath = txtFile.Text;

            // Maps the label back to its denominator: "1:500" gives 500.0.
            string selected = cmbScale.SelectedItem.ToString();
            if (selected == "1:50") Settings.SelectedScale = 50.0;
            else if (selected == "1:100") Settings.SelectedScale = 100.0;
            else if (selected == "1:200") Settings.SelectedScale = 200.0;
            else if (selected == "1:500") Settings.SelectedScale = 500.0;

            double th;
            // Commas become points and the text is parsed with invariant culture, so "2,5" and
            // "2.5" both give 2.5. Unparsable text keeps the previous value; the arrow fields
            // below follow the same rule.
            if (double.TryParse(txtTextHeight.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out th))
            {
                Settings.BaseTextHeight = th;
            }

            Settings.PileType = cmbPileType.SelectedIndex;
            Settings.SelectedSizeStr = cmbSize.SelectedItem.ToString();

            // A fixed size is set only for square piles, taken from the side in millimetres:
            // "350x350" gives 0.35. "Авто" and every round pile type give null.
            if (Settings.PileType == 0)
            {
                if (Settings.SelectedSizeStr.Contains("300")) Settings.FixedPileSize = 0.3;
                else if (Settings.SelectedSizeStr.Contains("350")) Settings.FixedPileSize = 0.35;
                else if (Settings.SelectedSizeStr.Contains("400")) Settings.FixedPileSize = 0.4;
                else Settings.FixedPileSize = null;
            }
            else
            {
                Settings.FixedPileSize = null;
            }

            if (rbBlock.Checked) Settings.BaseType = BasePointType.Block;
            else if (rbPoint.Checked) Settings.BaseType = BasePointType.Point;
            else if (rbPolyline.Checked) Settings.BaseType = BasePointType.Polyline;
            else if (rbCircle.Checked) Settings.BaseType = BasePointType.Circle;

            Settings.DrawProjectPoints = cbProjectPoints.Checked;
            Settings.DrawSquare = cbSquare.Checked;
            Settings.DrawCenter = cbCenter.Checked;
            Settings.DrawDeviations = cbDeviations.Checked;
            Settings.DrawHeightDeviations = cbHeightDeviations.Checked;
            Settings.DrawSurveyPoints = cbSurveyPoints.Checked;
            Settings.SdrContentType = cmbSdrContent.SelectedIndex;

            Settings.LayerPoints = txtLayerPoints.Text.Trim();
            Settings.LayerPiles = txtLayerPiles.Text.Trim();
            Settings.LayerDeviations = txtLayerDeviations.Text.Trim();
            Settings.LayerProjectPoints = txtLayerProjectPoints.Text.Trim();

            double lengthMm;
            if (double.TryParse(txtArrowLengthMm.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lengthMm))
            {
                Settings.ArrowLengthMm = lengthMm;
            }

            double headMm;
            if (double.TryParse(txtArrowHeadMm.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out headMm))
            {
                Settings.ArrowHeadMm = headMm;
            }

            double angDeg;
            if (double.TryParse(txtArrowAngle.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out angDeg))
            {
                // Entered degrees are stored in radians: 165 gives about 2.8798.
                Settings.ArrowAngleRad = angDeg * Math.PI / 180.0;
            }

            // The typed key is stored even if it was never activated.
            Settings.LicenseKey = txtLicenseKey.Text.Trim();

            // Anything other than the file radio being checked counts as drawing source 1.
            Settings.SurveySourceType = rbSdrSource.Checked ? 0 : 1;

            // Only checked piles with at least one checked point become new clusters, built from
            // the child tags. Unchecked points are left out, so Clusters reflects the user's
            // selection rather than the loaded data.
            var newClusters = new List<PileCluster>();
            foreach (TreeNode pileNode in treeViewPiles.Nodes)
            {
                if (pileNode.Checked)
                {
                    var newCl = new PileCluster();
                    var newPoints = new List<Point3d>();
                    var newSdr = new List<SdrPoint>();
                    foreach (TreeNode childNode in pileNode.Nodes)
                    {
                        if (childNode.Checked)
                        {
                            var tp = (SdrPoint)childNode.Tag;
                            newPoints.Add(new Point3d(tp.X, tp.Y, tp.Z));
                            newSdr.Add(tp);
                        }
                    }
                    if (newPoints.Count > 0)
                    {
                        newCl.Points = newPoints;
                        newCl.SdrPoints = newSdr;
                        newClusters.Add(newCl);
                    }
                }
            }
            this.Clusters = newClusters;
            Settings.Save();
        }
    }
}
