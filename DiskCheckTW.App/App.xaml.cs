/*
 * Starts the WPF application: it logs unhandled exceptions, applies the saved or default UI
 * language and the system light or dark theme, and uses a named mutex to allow one running
 * instance per logon session. Based on a command-line flag, it then opens either the scheduled
 * window or the main window. The language choice is stored as JSON in a roaming app-data folder,
 * and the exception log shares that folder. Translated strings come from a resource lookup that
 * throws when a key has no entry, and a XAML markup extension uses the same lookup.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace DiskCheckTW.App;

public partial class App : Application{
  /// <summary>
  /// Held for the whole process lifetime; the Local\ prefix limits the name to the current logon
  /// session.
  /// </summary>
  private Mutex?
    _singleInstance;

  /// <summary>
  /// Only the process that created the mutex owns it, so only that process may release it in
  /// OnExit.
  /// </summary>
  private bool
    _ownsMutex;

  public App()
  {
    AppDomain.CurrentDomain.UnhandledException += (_, ex) => UiLog.Append("AppDomain.UnhandledException", ex.ExceptionObject);
    DispatcherUnhandledException += (_, ex) =>
    {
      UiLog.Append("Application.DispatcherUnhandledException", ex.Exception);
      // Marking the exception handled keeps the app running after the message box instead of
      // terminating.
      ex.Handled = true;
      MessageBox.Show(ex.Exception.Message, "App internal exception", MessageBoxButton.OK, MessageBoxImage.Error);
    };
  }

  protected override void OnStartup(StartupEventArgs e){
    // Sets the UI culture before any window is built.
    AppLanguage.Apply();
    base.OnStartup(e);
    // If theme setup fails, the error is only logged and startup continues.
    try
    {
      ThemeService.Initialize();
      ThemeService.Apply(ThemeService.Current);
    }
    catch (Exception ex)
    {
      UiLog.Append("App.OnStartup", ex);
    }
    // createdNew is false when another instance in this session already holds the name; that
    // instance keeps running and this one shuts down.
    _singleInstance = new Mutex(true, @"Local\DiskCheckTW.App", out var createdNew);
    _ownsMutex = createdNew;
    if(!createdNew){
      Shutdown();
      return;
    }

    // The flag match ignores case, so --SCHEDULED also opens the scheduled window.
    var window = e.Args.Contains("--scheduled",StringComparer.OrdinalIgnoreCase)
      ? (Window) new Scheduling.ScheduledWindow()
      : new MainWindow();
    MainWindow = window;
    window.Show();
  }

  protected override void OnExit(ExitEventArgs e){
    if(_singleInstance!=null){
      // ReleaseMutex throws on a thread that doesn't own the mutex, so a second instance only
      // disposes its handle.
      if(_ownsMutex)
        _singleInstance.ReleaseMutex();
      _singleInstance.Dispose();
    }
    base.OnExit(e);
  }
}

internal static class AppLanguage{
  internal static readonly string
    FilePath=Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "DiskCheck TW",
      "settings.json");

  internal static void Apply(){
    // A saved value replaces this fallback only if it is exactly zh-TW or en; a missing file, an
    // IO failure or bad JSON leaves the fallback in place.
    var language=Core.S.Language.Name;
    try{
      if(File.Exists(FilePath)
        &&JsonSerializer.Deserialize<LanguageSettings>(File.ReadAllText(FilePath))
          ?.Language is var saved
        &&saved is "zh-TW" or "en")
        language=saved;
    }catch(IOException){
    }catch(JsonException){
    }

    var culture=System.Globalization.CultureInfo.GetCultureInfo(language);
    System.Globalization.CultureInfo.CurrentUICulture=culture;
    // Setting the default as well makes threads created afterwards start with the same UI culture.
    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture=culture;
  }

  internal static void Save(string language){
    // Accepts the same two codes that Apply accepts, so any saved value is read back.
    if(language is not "zh-TW" and not "en")
      throw new ArgumentOutOfRangeException(nameof(language));

    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    // The text goes to a sibling temp file that is then moved over the target, so a half-written
    // settings file is never left at FilePath. If the write or the move fails, the finally block
    // deletes the temp file.
    var tempPath=FilePath+".tmp";
    try{
      File.WriteAllText(tempPath,JsonSerializer.Serialize(new LanguageSettings{
        Language=language
      }));
      File.Move(tempPath,FilePath,overwrite:true);
    }finally{
      if(File.Exists(tempPath))
        File.Delete(tempPath);
    }
  }

  private sealed class LanguageSettings{
    public string Language{get;set;}="";
  }
}

internal static class UiLog{
  // Called from the unhandled-exception handlers, so nothing may escape from here.
  internal static void Append(string where,object exception){
    try{
      var folder=Path.GetDirectoryName(AppLanguage.FilePath)!;
      Directory.CreateDirectory(folder);
      File.AppendAllText(Path.Combine(folder,"ui.log"),
        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {where}{Environment.NewLine}{exception}{Environment.NewLine}");
    }catch(Exception){
    }
  }
}

internal enum AppTheme{Light,Dark}

internal static class ThemeService{
  internal static AppTheme Current{get;private set;}

  internal static void Initialize(){
    // AppsUseLightTheme 0 means dark; a missing key or value counts as light.
    using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
      @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
    // The pattern is 0 matches only a stored integer zero; any other value or type counts as
    // light.
    Current=key?.GetValue("AppsUseLightTheme") is 0 ? AppTheme.Dark : AppTheme.Light;
  }

  // The default window and text styles read these SystemColors keys; light keeps the defaults.
  internal static void Apply(AppTheme theme){
    if(theme!=AppTheme.Dark)
      return;
    var resources=Application.Current.Resources;
    // Window background RGB 32,32,32; controls use a slightly lighter 45,45,45.
    resources[SystemColors.WindowBrushKey]=new SolidColorBrush(Color.FromRgb(0x20,0x20,0x20));
    resources[SystemColors.WindowTextBrushKey]=Brushes.White;
    resources[SystemColors.ControlBrushKey]=new SolidColorBrush(Color.FromRgb(0x2D,0x2D,0x2D));
    resources[SystemColors.ControlTextBrushKey]=Brushes.White;
  }
}

// 本地化 helper；所有 UI 字串一律走這裡。
public static class L{
  private static readonly System.Resources.ResourceManager
    Resources=new("DiskCheckTW.App.Strings",typeof(L).Assembly);

  /// <summary>
  /// If the key has no entry for the Core.S.Language culture, this throws instead of returning
  /// blank text.
  /// </summary>
  public static string T(string key)
    =>Resources.GetString(key,Core.S.Language)
      ?? throw new System.Resources.MissingManifestResourceException("Missing translation: "+key);

  /// <summary>
  /// Formats with the same culture, so the placeholders in the translated pattern are filled using
  /// that culture's number and date formatting.
  /// </summary>
  public static string F(string key,params object[] values)
    =>string.Format(Core.S.Language,T(key),values);
}

public sealed class LocExtension:MarkupExtension{
  public string Key{get;set;}="";

  public LocExtension(string key){
    Key=key;
  }

  /// <summary>
  /// The text is resolved when XAML loads, so elements already built keep their text if the
  /// language changes later.
  /// </summary>
  public override object ProvideValue(IServiceProvider serviceProvider)
    =>L.T(Key);
}
