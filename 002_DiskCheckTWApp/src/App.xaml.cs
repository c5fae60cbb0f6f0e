using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace DiskCheckTW.App;

public partial class App : Application{
  private Mutex?
    _singleInstance;

  private bool
    _ownsMutex;

  protected override void OnStartup(StartupEventArgs e){
    // Runs before any window is created so that Loc lookups in XAML use the saved language. A
    // second instance also applies it before shutting down.
    AppLanguage.Apply();
    base.OnStartup(e);
    _singleInstance = new Mutex(true, @"Local\DiskCheckTW.App", out var createdNew);
    _ownsMutex = createdNew;
    if(!createdNew){
      Shutdown();
      return;
    }

    var window = e.Args.Contains("--scheduled",StringComparer.OrdinalIgnoreCase)
      ? (Window) new Scheduling.ScheduledWindow()
      : new MainWindow();
    MainWindow = window;
    window.Show();
  }

  protected override void OnExit(ExitEventArgs e){
    if(_singleInstance!=null){
      // Releasing a mutex this instance doesn't own throws, so only the first instance releases
      // it.
      if(_ownsMutex)
        _singleInstance.ReleaseMutex();
      _singleInstance.Dispose();
    }
    base.OnExit(e);
  }
}

internal static class AppLanguage{
  private static readonly string
    FilePath=Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "DiskCheck TW",
      "settings.json");

  internal static void Apply(){
    var neutralName=Core.S.Language.Name;
    var language=neutralName;
    // A missing, unreadable or malformed file, or a value other than "zh-TW" or "en", keeps the
    // fallback name.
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
    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture=culture;
  }

  internal static void Save(string language){
    if(language is not "zh-TW" and not "en")
      throw new ArgumentOutOfRangeException(nameof(language));

    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    var tempPath=FilePath+".tmp";
    try{
      File.WriteAllText(tempPath,JsonSerializer.Serialize(new LanguageSettings{
        Language=language
      }));
      // Writing to a temp file and then moving it over settings.json keeps a crash from leaving a
      // half-written file. The finally block removes the temp file if the move never happened.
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

// 本地化 helper；所有 UI 字串一律走這裡。
public static class L{
  private static readonly System.Resources.ResourceManager
    Resources=new("DiskCheckTW.App.Strings",typeof(L).Assembly);

  public static string T(string key)
    =>Resources.GetString(key,Core.S.Language)
      ?? throw new System.Resources.MissingManifestResourceException("Missing translation: "+key);

  public static string F(string key,params object[] values)
    =>string.Format(Core.S.Language,T(key),values);
}

public sealed class LocExtension:MarkupExtension{
  public string Key{get;set;}="";

  public LocExtension(string key){
    Key=key;
  }

  public override object ProvideValue(IServiceProvider serviceProvider)
    =>L.T(Key);
}
