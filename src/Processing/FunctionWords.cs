/*
 * Builds, once for the whole process, the lookup sets that page rules match text against. Each
 * word list below is split on spaces and passed through the same folding or unifying that the
 * rules apply to page text, so a lookup compares like with like. Latin sets are kept per language
 * and merged, then joined by Cyrillic and Greek in Common; Arabic-block lists become three unified
 * sets; the CJK strings become code-point sets per language plus their union. Everything is built
 * in the private constructor behind Instance, so all callers share the same sets.
 */
namespace FastOCR.Processing;

/// <summary>
/// The word and character lists the page rules read: frequent function words per script and per
/// Latin-script language (folded as <see cref="PythonText.Fold"/> folds), Arabic-block words
/// (unified as <see cref="BadResultRules.ArabicWords"/> unifies them), and frequent CJK characters.
/// </summary>
internal sealed class FunctionWords
{
    /// <summary>
    /// Space-separated words per language code; a word listed under several languages, such as de,
    /// becomes one entry in the merged Latin set.
    /// </summary>
    private static readonly Dictionary<string, string> LatinWords = new()
    {
        ["en"] = "the of and to in is that for it as was with be by on not he this are or his from at which but have an they you were her she there been one all we their has would when if so no will can my more who what up out do about its them than into only other some could these may then any our me him your us also how most over such after should where those through now must very did",
        ["fr"] = "de la le et les des en un une du est que qui dans pour pas au sur il elle ne se par plus avec ce sont son sa ses mais ou comme nous vous ils on aux été être fait cette leur tout je",
        ["de"] = "der die und in den von zu das mit sich des auf für ist im dem nicht ein eine als auch es an werden aus er hat dass sie nach wird bei einer um am sind noch wie einem über einen so zum war haben nur oder aber vor zur bis mehr durch man sein wurde sei ich wir ihr kann können",
        ["es"] = "de la que el en los del se las por un para con no una su al lo como más pero sus le ya fue este ha sí porque esta son entre cuando muy sin sobre también me hasta hay donde quien desde todo nos durante uno ni contra ese eso",
        ["it"] = "di il la che in un per è non una sono del della le si da con al dei lo come più ma gli nel alla anche se ha delle questo sua suo ci essere tra loro quando",
        ["pt"] = "de que do da em um para é com não uma os no se na por mais as dos como mas foi ao ele das tem seu sua ou ser quando muito há nos já está eu também só pelo pela até isso ela entre era",
        ["nl"] = "de en van het een in is dat op te zijn met voor niet die aan er om ook als dan maar bij of uit nog wat door naar over wordt kan werd hij zij we ze heeft hebben worden deze dit geen",
        ["pl"] = "na się nie do to że jest jak ale po co tak za od przez jego tym był może już tylko jej są dla czy przy ich lub oraz który która które też bardzo gdy",
        ["cs"] = "se na je že to do jako ale by jsem jsou jeho pro od po tak už jen při které který která aby nebo bylo byl být také však ze ve",
        ["sk"] = "sa je že to do ako aj ale by som sú jeho pre od po tak už len pri ktoré ktorý ktorá aby alebo bolo bol byť tiež však zo vo",
        ["sl"] = "in je na se da za so ki pa ne bi to tudi po od do kot ali bil bila lahko ter pri še iz",
        ["hr"] = "je na da se za su od to ne koji koja koje kao iz ali ili što sa biti bio bila po ima samo već će bi",
        ["ro"] = "și de în la cu pe nu că se din este un una ca mai sau pentru sunt care ce au fi fost prin dar iar această acest lui ei",
        ["hu"] = "az és hogy nem is egy meg van ez de csak már el ki volt mint még be fel kell most lesz vagy ha pedig után alatt között szerint minden",
        ["fi"] = "ja on ei se että oli hän ovat mutta kun tai myös niin kuin joka jos vain sen ole mukaan sekä olla tämä nämä hänen vielä jo kanssa",
        ["sv"] = "och att det som en på är av för med till den har de inte om ett han men var jag sig från vi så kan man när år under också efter eller nu",
        ["da"] = "og at det er en til på de som med af for ikke den har der et han var men jeg sig fra vi så kan man når år under også efter eller nu",
        ["nb"] = "og det som er en på til av at for med ikke den har de et han var men jeg seg fra vi så kan man når år under også etter eller nå",
        ["tr"] = "ve bir bu da de için ile olarak daha çok en gibi ne ama olan kadar sonra her şey değil ben sen biz onlar mi mı ya veya ancak hem göre",
    };

    /// <summary>
    /// Several Cyrillic-script languages in one string; a word listed more than once becomes a
    /// single set entry.
    /// </summary>
    private const string CyrillicWords =
        "и в не на я быть он с что а по это она этот к но они мы как из у который то за свой же от вы так о для ещё бы ты его её их было был были есть только при уже или также если когда даже до после " +
        "за да се от е са че като това той тя те ние или към след още има беше бил " +
        "је су од са то из као што али ће био била " +
        "і з що та як це він вона вони але від для також";

    private const string GreekWords =
        "και το η ο να του της τα με σε για από που δεν είναι θα την τον των στο στην οι ως αλλά ή ένα μια αυτό όταν όπως μετά";

    /// <summary>
    /// Unified may turn one listed word into zero or more set entries, since every form it yields
    /// is kept.
    /// </summary>
    private const string ArabicFunctionWords =
        "في من على إلى عن أن إن ما لا لم لن هذا هذه ذلك التي الذي الذين هو هي هم كان كانت قد مع بين كل بعد عند حتى ثم أو بل إذا لقد منذ غير أي";

    private const string PersianWords =
        "را است این یک برای می های شود شده بود کرد کند نیز خود آن اند باید دارد کنند گفت چه اگر هستند";

    private const string UrduWords =
        "ہے ہیں کے میں سے نے ہو کو اور یہ وہ بھی تھا تھی گیا پر کر";

    /// <summary>
    /// Each string is a bag of characters, not words: it is split into code points rather than on
    /// spaces, and a character listed under more than one language counts in each language's set.
    /// </summary>
    private static readonly Dictionary<string, string> CjkCharacters = new()
    {
        ["zh"] = "的一是不了人我在有他这中大来上国个到说们为子和你地出道也时年得就那要下以生会自着去之过家学对可她里后小么心多天而能好都然没日于起还发成事只作当想看文无开手十用主行方又如前所本见经头面公同三已老从动两长知民样现分将外但身些与高意进把法此实回二理美点月明其种声全工己话儿者向情部正名定女问力机给等几很业最间新什打便位因重被走电四第门相次东政海口使教西再平真听世气信北少关并内加化由却代军产入先山五太水万市眼体别处总才场师书比住员九笑性通目华报立马命张活难神数件安表原车白应路期叫死常提感金何更反合放做系计或司利受光王果亲界及今京务制解各任至清物台象记边共风战干接它许八特觉望直服毛林题建南度统色字请交爱让认算论百吃义科怎元社术结六功指思非流每青管夫连远资队跟带花快条院变联言权往展该领传近留红治决周保达办运武半候七必城父强步完革深区即求品士转量空甚众技轻程告江语英基派满式李息写呢识极令黄德收脸钱党倒未持取设始版双历越史商千片容研像找友孩站广改议形委早房音火际则首单据导影失拿网香似斯专石若兵弟谁校读志飞观争究包组造落视济喜离虽坐集编宝谈府拉黑且随格尽讲布杀微怕母调局根曾准团段终乐切级克精哪官示冷域這們個來說為國會時對學後過還發經當麼裡與動開長現點見從將機頭關無電種問應實間體進樣",
        ["ja"] = "ぁあぃいぅうぇえぉおかがきぎくぐけげこごさざしじすずせぜそぞただちぢっつづてでとどなにぬねのはばぱひびぴふぶぷへべぺほぼぽまみむめもゃやゅゆょよらりるれろゎわゐゑをんゔゕゖ" +
            "ァアィイゥウェエォオカガキギクグケゲコゴサザシジスズセゼソゾタダチヂッツヅテデトドナニヌネノハバパヒビピフブプヘベペホボポマミムメモャヤュユョヨラリルレロヮワヰヱヲンヴヵヶヷヸヹヺー" +
            "日本人年大一中国出上時行見月分後前生五間東三子二十事自社者地業方新場員立開手力問代明動京目通言理体田主題意不作用度強公持野以思家世多正安院心界教文元重近考画海売知道集別物使品計死特私始朝運終台広住無真有口少町料工建空急止送切転研足究楽起着店病質待試族銀早映親験英医仕去味写字答夜音注帰古歌買悪図週室歩風紙黒花春赤青館屋色走秋夏習駅洋旅服夕借曜飲肉貸堂鳥飯勉冬昼茶弟牛魚兄犬妹姉漢",
        ["ko"] = "이다는의에을하가고서지한기로도있으사나리어대자인적시수해들게정그를것일과아와보상전주라부만니면제국여우경성동문장되방요소없학생각내중회했년같말위원때까치세러운무신할개연든분된민관실었마공금물발명모계선통작진행야후미식본결또더저당왜알음습입된님거단했던함께",
    };

    /// <summary>
    /// Order matters: Latin is built from LatinByLanguage, Common from Latin, Cyrillic and Greek,
    /// and CjkAll from CjkByLanguage, so every union is assigned after its parts.
    /// </summary>
    private FunctionWords()
    {
        // Each language keeps its own folded set, and Latin is their union.
        LatinByLanguage = LatinWords.ToDictionary(entry => entry.Key, entry => Folded(entry.Value));
        Latin = LatinByLanguage.Values.SelectMany(set => set).ToHashSet();
        Cyrillic = Folded(CyrillicWords);
        Greek = Folded(GreekWords);
        Common = Latin.Concat(Cyrillic).Concat(Greek).ToHashSet();
        ArabicWords = Unified(ArabicFunctionWords);
        Persian = Unified(PersianWords);
        Urdu = Unified(UrduWords);
        CjkByLanguage = CjkCharacters.ToDictionary(
            entry => entry.Key, entry => (IReadOnlySet<int>)PythonText.ToCodePoints(entry.Value).ToHashSet());
        CjkAll = CjkByLanguage.Values.SelectMany(set => set).ToHashSet();
    }

    /// <summary>The shared lists.</summary>
    public static FunctionWords Instance { get; } = new();

    /// <summary>Function words of every Latin, Cyrillic and Greek language listed.</summary>
    public IReadOnlySet<string> Common { get; }

    /// <summary>Function words of the Latin-script languages.</summary>
    public IReadOnlySet<string> Latin { get; }

    /// <summary>Function words of Russian, Bulgarian, Serbian and Ukrainian.</summary>
    public IReadOnlySet<string> Cyrillic { get; }

    public IReadOnlySet<string> Greek { get; }

    /// <summary>Arabic function words.</summary>
    public IReadOnlySet<string> ArabicWords { get; }

    /// <summary>Persian words that Arabic text does not use.</summary>
    public IReadOnlySet<string> Persian { get; }

    /// <summary>Urdu words that Arabic text does not use.</summary>
    public IReadOnlySet<string> Urdu { get; }

    /// <summary>Function words per Latin-script language code (en, fr, de, ...).</summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> LatinByLanguage { get; }

    /// <summary>Frequent characters per language code: zh, ja and ko.</summary>
    public IReadOnlyDictionary<string, IReadOnlySet<int>> CjkByLanguage { get; }

    /// <summary>The characters of all three CJK lists.</summary>
    public IReadOnlySet<int> CjkAll { get; }

    /// <summary>
    /// RemoveEmptyEntries ignores doubled spaces; each word is folded as page text is folded, so
    /// words that fold alike become one entry.
    /// </summary>
    private static IReadOnlySet<string> Folded(string words) =>
        words.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => PythonText.Fold(PythonText.ToCodePoints(word)))
            .ToHashSet();

    /// <summary>
    /// Same split, but each word goes through the Arabic-word unifier and every form it yields is
    /// kept.
    /// </summary>
    private static IReadOnlySet<string> Unified(string words) =>
        words.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(word => BadResultRules.ArabicWords(PythonText.ToCodePoints(word)))
            .ToHashSet();
}
