/*
 * Provides the settings window, which writes every control change straight into the shared
 * App.Settings object and then tells the app the settings changed, so the workspace reacts right
 * away. LoadValues copies the settings into the controls under a loading flag, so the change
 * handlers fired while filling them return early. UpdateTexts refreshes the number labels and the
 * font sample on its own, and SliderChanged calls it before Changed. The buttons work on the live
 * workspace view to save or load layouts to files, re-add the PC or home object, or reset
 * everything. ShowSingle keeps a single open instance in a static field.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using BlockWorkspaceLE.Core;
using BlockWorkspaceLE.Workspace;
using Microsoft.Win32;

namespace BlockWorkspaceLE.ControlPanel
{
    /// <summary>設定画面。各設定を変えるとワークスペースにすぐに反映する。</summary>
    public partial class ControlPanelWindow : Window
    {
        /// <summary>
        /// Holds the open window; it is set back to null when that window closes, so a later
        /// ShowSingle builds a new one.
        /// </summary>
        static ControlPanelWindow? instance;

        public static void ShowSingle()
        {
            if (instance == null)
            {
                instance = new ControlPanelWindow();
                instance.Closed += (_, _) => instance = null;
                instance.Show();
            }
            // For an already open window, nothing new is created; it is only restored if minimized
            // and brought to the front.
            if (instance.WindowState == WindowState.Minimized) instance.WindowState = WindowState.Normal;
            instance.Activate();
        }

        public ControlPanelWindow()
        {
            InitializeComponent();
            LoadValues();
        }

        static AppSettings S => App.Settings;

        /// <summary>
        /// True while LoadValues fills the controls; Changed returns early during that time so
        /// settings are not rewritten from half-filled controls.
        /// </summary>
        bool loading;

        void LoadValues()
        {
            loading = true;
            LightTheme.IsChecked = S.LightTheme;
            Shadow.SelectedIndex = (int)S.Shadow;
            Labels.SelectedIndex = (int)S.Labels;
            ShowGround.IsChecked = S.ShowGround;
            Smooth3D.IsChecked = S.Smooth3D;
            UseOwnWindow.IsChecked = S.UseOwnWindow;
            TaskbarCheck.IsChecked = S.ShowInTaskbar;
            LongPress.Value = S.LongPressSeconds;
            GroundW.Value = S.GroundWidth;
            GroundD.Value = S.GroundDepth;
            Fps.Value = S.Fps;
            FillFonts();
            FileListFontSize.Value = S.FileListFontSize;
            VersionText.Text = $"BlockWorkspace Shack Edition ver.{App.VersionText} (BWorkSpaceSE)\n(C) 2026 Lanvitix Creative Laboratory All Rights Reserved.";
            loading = false;
            UpdateTexts();
        }

        /// <summary>ファイルリスト用に、システムのフォントを日本語名の順に並べる。</summary>
        void FillFonts()
        {
            // Each font is listed by its Japanese family name when it has one, otherwise by
            // Source, and sorted by the current culture's string order.
            var ja = System.Windows.Markup.XmlLanguage.GetLanguage("ja-jp");
            var fonts = System.Windows.Media.Fonts.SystemFontFamilies
                .Select(f => (f, name: f.FamilyNames.TryGetValue(ja, out var n) ? n : f.Source))
                .OrderBy(x => x.name, StringComparer.CurrentCulture)
                .ToList();
            FileListFont.Items.Clear();
            foreach (var (f, name) in fonts)
            {
                var item = new System.Windows.Controls.ComboBoxItem { Content = name, Tag = f.Source, FontFamily = f };
                FileListFont.Items.Add(item);
                // Tag keeps Source, the value Changed stores in settings; the saved font is
                // matched ignoring case, and if none matches nothing is selected.
                if (string.Equals(f.Source, S.FileListFont, StringComparison.OrdinalIgnoreCase)) FileListFont.SelectedItem = item;
            }
        }

        void UpdateTexts()
        {
            // Returns while either text element is still null, which guards against a handler
            // running before the named elements exist.
            if (FileListFontSizeText == null || FpsText == null) return;
            FileListFontSizeText.Text = $"{FileListFontSize.Value:0}";
            // The sample uses the stored font name, not the combo's selection, so it only follows
            // a new choice after Changed has written it.
            FontSample.FontFamily = new System.Windows.Media.FontFamily(S.FileListFont);
            FontSample.FontSize = FileListFontSize.Value;
            LongPressText.Text = $"{LongPress.Value:0.0} 秒";
            GroundWText.Text = $"{GroundW.Value:0}";
            GroundDText.Text = $"{GroundD.Value:0}";
            FpsText.Text = $"{Fps.Value:0} fps";
        }

        void Changed(object sender, RoutedEventArgs e)
        {
            if (loading || !IsInitialized) return;
            // Worked out before LightTheme is overwritten, so it compares the old value with the
            // new one.
            var theme = S.LightTheme != (LightTheme.IsChecked == true);
            S.LightTheme = LightTheme.IsChecked == true;
            // SelectedIndex is -1 when nothing is chosen; Math.Max turns that into 0, the first
            // member (None or Always).
            S.Shadow = (ShadowMode)Math.Max(0, Shadow.SelectedIndex);
            S.Labels = (LabelMode)Math.Max(0, Labels.SelectedIndex);
            S.ShowGround = ShowGround.IsChecked == true;
            S.Smooth3D = Smooth3D.IsChecked == true;
            S.UseOwnWindow = UseOwnWindow.IsChecked == true;
            S.ShowInTaskbar = TaskbarCheck.IsChecked == true;
            // Kept to tenths of a second, for example 1.26 becomes 1.3.
            S.LongPressSeconds = Math.Round(LongPress.Value, 1);
            // The cast drops the fraction, so a slider at 12.8 stores 12.
            S.GroundWidth = (int)GroundW.Value;
            S.GroundDepth = (int)GroundD.Value;
            S.Fps = (int)Fps.Value;
            // When no ComboBoxItem with a string Tag is selected, the previous font setting is
            // left unchanged.
            if (FileListFont.SelectedItem is System.Windows.Controls.ComboBoxItem fi && fi.Tag is string font) S.FileListFont = font;
            S.FileListFontSize = FileListFontSize.Value;
            UpdateTexts();
            // テーマは変わったときだけ適用する
            if (theme) App.ApplyTheme();
            App.NotifySettingsChanged();
        }

        /// <summary>
        /// UpdateTexts runs even while loading, so the labels follow the sliders; Changed then
        /// refreshes them again after saving.
        /// </summary>
        void SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateTexts();
            Changed(sender, e);
        }

        void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            // Creates the default folder first so the dialog can open in it.
            Directory.CreateDirectory(WorkspaceData.LayoutDir);
            var sfd = new SaveFileDialog
            {
                Title = "ワークスペースを保存",
                InitialDirectory = WorkspaceData.LayoutDir,
                Filter = "BWorkSpaceSE のワークスペース (*.bwslayout;*.bwllayout)|*.bwslayout;*.bwllayout",
                FileName = "ワークスペース.bwslayout",
            };
            // SaveTo catches its own write errors and reports them through AppSettings.SaveFailed.
            if (sfd.ShowDialog(this) == true)
                View.Snapshot().SaveTo(sfd.FileName);
        }

        void LoadLayout_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(WorkspaceData.LayoutDir);
            var ofd = new OpenFileDialog
            {
                Title = "ワークスペースを読込",
                InitialDirectory = WorkspaceData.LayoutDir,
                Filter = "BWorkSpaceSE のワークスペース (*.bwslayout;*.bwllayout)|*.bwslayout;*.bwllayout",
            };
            if (ofd.ShowDialog(this) != true) return;
            var data = WorkspaceData.LoadFrom(ofd.FileName);
            // LoadFrom gives null for a missing file or unreadable JSON.
            if (data == null) { MessageBox.Show(this, "読み込めませんでした。", "BWorkSpaceSE", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The user confirms only after the file has been read, so a bad file never asks to
            // replace the current objects.
            if (MessageBox.Show(this, "いまのオブジェクトはすべて置き換わります。読み込みますか？",
                "BWorkSpaceSE", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            View.LoadLayout(data);
        }

        static WorkspaceView View => App.Workspace.View;

        /// <summary>
        /// The PC button passes true and the Home button passes false.
        /// </summary>
        void Pc_Click(object sender, RoutedEventArgs e) => View.EnsureSpecialObject(true);
        void Home_Click(object sender, RoutedEventArgs e) => View.EnsureSpecialObject(false);

        void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "全てのオブジェクトを消して、PC とホームだけの状態に戻します。\n元には戻せません。よろしいですか？",
                "BWorkSpaceSE", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            View.ResetObjects();
        }
    }
}
