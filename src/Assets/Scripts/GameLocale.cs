/// <summary>
/// 表示言語。セーブデータの settings.languageRaw（0 JP, 1 EN）から決まる。
/// </summary>
public static class GameLocale
{
    public enum Language
    {
        Ja,
        En,
    }

    public static Language CurrentLanguage => SaveDataStore.GetLanguageRaw() == 1 ? Language.En : Language.Ja;
}
