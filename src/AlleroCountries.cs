namespace v2rayN.Views;

/// <summary>Russian country names for the codes that server names carry as flag emoji.</summary>
public static class AlleroCountries
{
    /// <summary>
    /// Keys are lower-case two-letter codes, the form the flag helpers yield ("de" in the tests). A
    /// code missing here is shown as its upper-cased letters instead.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        ["ae"] = "ОАЭ",
        ["am"] = "Армения",
        ["ar"] = "Аргентина",
        ["at"] = "Австрия",
        ["au"] = "Австралия",
        ["az"] = "Азербайджан",
        ["be"] = "Бельгия",
        ["bg"] = "Болгария",
        ["br"] = "Бразилия",
        ["by"] = "Беларусь",
        ["ca"] = "Канада",
        ["ch"] = "Швейцария",
        ["cy"] = "Кипр",
        ["cz"] = "Чехия",
        ["de"] = "Германия",
        ["dk"] = "Дания",
        ["ee"] = "Эстония",
        ["es"] = "Испания",
        ["fi"] = "Финляндия",
        ["fr"] = "Франция",
        ["gb"] = "Великобритания",
        ["ge"] = "Грузия",
        ["gr"] = "Греция",
        ["hk"] = "Гонконг",
        ["hu"] = "Венгрия",
        ["ie"] = "Ирландия",
        ["il"] = "Израиль",
        ["in"] = "Индия",
        ["is"] = "Исландия",
        ["it"] = "Италия",
        ["jp"] = "Япония",
        ["kr"] = "Южная Корея",
        ["kz"] = "Казахстан",
        ["lt"] = "Литва",
        ["lu"] = "Люксембург",
        ["lv"] = "Латвия",
        ["md"] = "Молдова",
        ["mx"] = "Мексика",
        ["nl"] = "Нидерланды",
        ["no"] = "Норвегия",
        ["pl"] = "Польша",
        ["pt"] = "Португалия",
        ["ro"] = "Румыния",
        ["rs"] = "Сербия",
        ["ru"] = "Россия",
        ["se"] = "Швеция",
        ["sg"] = "Сингапур",
        ["tr"] = "Турция",
        ["tw"] = "Тайвань",
        ["ua"] = "Украина",
        ["us"] = "США",
        ["uz"] = "Узбекистан",
        ["za"] = "ЮАР"
    };

    /// <summary>
    /// Replaces each flag emoji with its country's name, or its two letters when unknown, since
    /// Windows shows flag emoji as bare letters.
    /// </summary>
    public static string Humanize(string text) =>
        AlleroFlags.FlagPattern.Replace(text, flag =>
        {
            string code = AlleroFlags.Code(flag);
            string name = AlleroFlags.CountryName(code);
            // An empty name means the code is unknown. So 🇽🇰 becomes "XK" rather than vanishing
            // from the text.
            return name != "" ? name : code.ToUpperInvariant();
        });
}
