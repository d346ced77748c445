/*
 * Holds the fixed world data for map levels. It contains the alias table that MapPort.Resolve
 * searches, and the MapLevels rules that decide which levels each kingdom has its own copy of,
 * which walk-grid file a level loads, where portals may lead and where resuming is allowed. Levels
 * from 3 up are one shared room unless GuildLandSite.Is claims them, and MapPort.SameRoomKingdom
 * compares kingdoms through RoomKingdom. PortalSpec is a plain value record for one portal.
 */
namespace Obverio.Shared;

public static class MapAliases
{
    /// <summary>
    /// Each entry holds a level, a kingdom compared against (int)KingdomId in Resolve (or -1 for
    /// all kingdoms), and display names in many languages. Names are normalized again on every
    /// Resolve call, and several entries may share a level. Example: the prefix "glut" matches
    /// "Glutheim" (level 1, kingdom 1) and "Glutfelder" (level 17, all kingdoms). For kingdom 1
    /// this yields two levels and Ambiguous. For kingdom 0 only level 17 remains, with Glutheim
    /// counted as foreign.
    /// </summary>
    public static readonly (int Level, int Kingdom, string[] Names)[] All = {
        (01, 0, new[] { "Goldtal", "Golden Vale", "Val Doré", "Valle Dorado", "Złota Dolina", "Altın Vadi", "Золотая долина", "Thung Lũng Vàng", "وادي الذهب", "黃金谷", "स्वर्ण घाटी", "Vale Dourado", "Bonde la Dhahabu", "Lembah Emas", "หุบเขาทองคำ", "Ginintuang Lambak", "黄金の谷", "황금 계곡" }),
        (01, 1, new[] { "Glutheim", "Emberhold", "Foyer des Braises", "Hogar de Brasas", "Żarogród", "Kor Yurdu", "Обитель Жара", "Xứ Than Hồng", "موطن الجمر", "餘燼之鄉", "अंगार धाम", "Lar das Brasas", "Makao ya Makaa", "Tanah Bara", "ดินแดนถ่านเพลิง", "Tahanan ng Baga", "残り火の里", "잉걸불의 땅" }),
        (01, 2, new[] { "Azurhain", "Azure Grove", "Bosquet d'Azur", "Arboleda Azul", "Lazurowy Gaj", "Mavi Koru", "Лазурная роща", "Rừng Thiên Thanh", "بستان اللازورد", "蔚藍林", "नीलवन", "Bosque Azul", "Msitu wa Samawati", "Hutan Biru", "ป่าสีคราม", "Kakahuyang Bughaw", "蒼の森", "쪽빛 숲" }),
        (02, 0, new[] { "Weizenhöhen", "Wheat Heights", "Hauteurs de Blé", "Alturas de Trigo", "Pszeniczne Wzgórza", "Buğday Tepeleri", "Пшеничные высоты", "Đồi Lúa Mì", "مرتفعات القمح", "麥穗高地", "गेहूँ की ऊँचाइयाँ", "Colinas de Trigo", "Vilima vya Ngano", "Bukit Gandum", "ที่สูงรวงข้าวสาลี", "Burol ng Trigo", "小麦の高地", "밀밭 고원" }),
        (02, 1, new[] { "Funkenpass", "Spark Pass", "Col des Étincelles", "Paso de las Chispas", "Przełęcz Iskier", "Kıvılcım Geçidi", "Перевал Искр", "Đèo Tia Lửa", "ممر الشرر", "火花隘口", "चिंगारी दर्रा", "Passagem das Faíscas", "Njia ya Cheche", "Celah Percikan", "ช่องเขาประกายไฟ", "Daanan ng Siklab", "火花の峠", "불꽃 고개" }),
        (02, 2, new[] { "Nebelküste", "Mist Coast", "Côte de Brume", "Costa de Niebla", "Mglisty Brzeg", "Sis Kıyısı", "Туманный берег", "Bờ Biển Sương Mù", "ساحل الضباب", "迷霧海岸", "कोहरा तट", "Costa da Névoa", "Pwani ya Ukungu", "Pesisir Kabut", "ชายฝั่งหมอก", "Baybayin ng Ulap", "霧の海岸", "안개 해안" }),
        (03, -1, new[] { "Aschenmark", "Ashmarch", "Marche des Cendres", "Marca de Ceniza", "Popielna Marchia", "Kül Diyarı", "Пепельный рубеж", "Miền Tro Tàn", "تخوم الرماد", "灰燼邊境", "भस्म सीमांत", "Marca das Cinzas", "Mpaka wa Majivu", "Perbatasan Abu", "แดนเถ้าถ่าน", "Hangganan ng Abo", "灰の辺境", "잿빛 변경" }),
        (04, -1, new[] { "Wächterinsel", "Warden Isle", "Île des Gardiens", "Isla de los Guardianes", "Wyspa Strażników", "Muhafız Adası", "Остров Стражей", "Đảo Hộ Vệ", "جزيرة الحراس", "守望者之島", "रक्षक द्वीप", "Ilha dos Guardiões", "Kisiwa cha Walinzi", "Pulau Penjaga", "เกาะผู้พิทักษ์", "Pulo ng mga Tagapagbantay", "守護者の島", "수호자의 섬" }),
        (05, -1, new[] { "Lichtturm", "Tower of Light", "Tour de Lumière", "Torre de Luz", "Wieża Światła", "Işık Kulesi", "Башня Света", "Tháp Ánh Sáng", "برج النور", "光明之塔", "प्रकाश मीनार", "Torre da Luz", "Mnara wa Nuru", "Menara Cahaya", "หอคอยแห่งแสง", "Tore ng Liwanag", "光の塔", "빛의 탑" }),
        (06, -1, new[] { "Schattenturm", "Tower of Shadow", "Tour d'Ombre", "Torre de Sombra", "Wieża Cienia", "Gölge Kulesi", "Башня Тени", "Tháp Bóng Tối", "برج الظل", "暗影之塔", "छाया मीनार", "Torre da Sombra", "Mnara wa Kivuli", "Menara Bayangan", "หอคอยแห่งเงา", "Tore ng Anino", "影の塔", "그림자의 탑" }),
        (07, -1, new[] { "Inseln der Stille", "Isles of Silence", "Îles du Silence", "Islas del Silencio", "Wyspy Ciszy", "Sessizlik Adaları", "Острова Тишины", "Quần Đảo Tĩnh Lặng", "جزر الصمت", "寂靜群島", "मौन द्वीप", "Ilhas do Silêncio", "Visiwa vya Utulivu", "Kepulauan Hening", "เกาะแห่งความเงียบ", "Mga Pulo ng Katahimikan", "静寂の島々", "고요의 섬" }),
        (08, -1, new[] { "Dünenmeer", "Dune Sea", "Mer de Dunes", "Mar de Dunas", "Morze Wydm", "Kum Denizi", "Море дюн", "Biển Cồn Cát", "بحر الكثبان", "沙丘之海", "रेत के टीलों का सागर", "Bahari ya Matuta", "Lautan Bukit Pasir", "ทะเลเนินทราย", "Dagat ng mga Buhangin", "砂丘の海", "모래언덕 바다" }),
        (09, -1, new[] { "Gipfel und Schlund", "Peak and Abyss", "Sommet et Gouffre", "Cumbre y Abismo", "Szczyt i Otchłań", "Zirve ve Uçurum", "Вершина и Бездна", "Đỉnh và Vực Thẳm", "القمة والهاوية", "山巔與深淵", "शिखर और खाई", "Pico e Abismo", "Kilele na Shimo", "Puncak dan Jurang", "ยอดเขาและเหวลึก", "Tuktok at Bangin", "頂と深淵", "정상과 심연" }),
        (15, -1, new[] { "Netzgruft", "Web Crypt", "Crypte des Toiles", "Cripta de Telarañas", "Krypta Pajęczyn", "Ağ Mahzeni", "Склеп паутины", "Hầm Mộ Mạng Nhện", "سرداب الشباك", "蛛網地窖", "जाल तहख़ाना", "Cripta das Teias", "Pango la Utando", "Ruang Bawah Jaring", "สุสานใยแมงมุม", "Libingan ng Sapot", "蜘蛛の巣の地下墓所", "거미줄 지하묘지" }),
        (16, -1, new[] { "Klammhöhen", "Gorge Highlands", "Hauts des Gorges", "Altiplanos del Desfiladero", "Wyżyny Wąwozów", "Boğaz Yaylaları", "Нагорья ущелий", "Cao Nguyên Hẻm Núi", "مرتفعات الوديان", "峽谷高原", "घाटी के पठार", "Planaltos do Desfiladeiro", "Nyanda za Korongo", "Dataran Tinggi Ngarai", "ที่ราบสูงหุบผา", "Kabundukan ng Bangin", "峡谷の高台", "협곡 고원" }),
        (17, -1, new[] { "Glutfelder", "Ember Fields", "Champs de Braise", "Campos de Brasas", "Pola Żaru", "Kor Tarlaları", "Тлеющие поля", "Cánh Đồng Than Hồng", "حقول الجمر", "餘燼原野", "अंगारों के मैदान", "Campos de Brasa", "Mashamba ya Makaa", "Padang Bara", "ทุ่งถ่านเพลิง", "Parang ng Baga", "残り火の野", "잉걸불 들판" }),
        (22, -1, new[] { "Frostzinnen", "Frost Spires", "Cimes Gelées", "Cumbres Heladas", "Mroźne Turnie", "Don Zirveleri", "Морозные пики", "Đỉnh Băng Giá", "قمم الصقيع", "霜峰", "हिम शिखर", "Picos Gelados", "Vilele vya Barafu", "Puncak Beku", "ยอดเขาน้ำแข็ง", "Mga Tuktok ng Yelo", "霜の尖峰", "서리 봉우리" }),
        (18, 0, new[] { "Gildenland: Seenland", "Guild Lands: Lakeland", "Terres des guildes : Pays des lacs", "Tierras de gremios: Tierra de lagos", "Ziemie gildii: Kraina jezior", "Lonca Toprakları: Göller Diyarı", "Земли гильдий: Озёрный край", "Vùng đất bang hội: Xứ Hồ", "أراضي النقابات: بلاد البحيرات", "公會領地：湖鄉", "गिल्ड भूमि: झील प्रदेश", "Terras das guildas: Terra dos Lagos", "Ardhi ya vikundi: Nchi ya Maziwa", "Tanah serikat: Negeri Danau", "ดินแดนกิลด์: แดนทะเลสาบ", "Lupain ng mga guild: Lupain ng mga Lawa", "ギルドの地：湖水地方", "길드 영지: 호수 지대" }),
        (18, 1, new[] { "Gildenland: Hochebene", "Guild Lands: Highland", "Terres des guildes : Haut plateau", "Tierras de gremios: Altiplano", "Ziemie gildii: Wyżyna", "Lonca Toprakları: Yayla", "Земли гильдий: Плоскогорье", "Vùng đất bang hội: Cao Nguyên", "أراضي النقابات: الهضبة", "公會領地：高原", "गिल्ड भूमि: उच्च पठार", "Terras das guildas: Planalto", "Ardhi ya vikundi: Nyanda za Juu", "Tanah serikat: Dataran Tinggi", "ดินแดนกิลด์: ที่ราบสูง", "Lupain ng mga guild: Matataas na Lupa", "ギルドの地：高原", "길드 영지: 고원" }),
        (18, 2, new[] { "Gildenland: Küstenland", "Guild Lands: Coastland", "Terres des guildes : Pays côtier", "Tierras de gremios: Tierra costera", "Ziemie gildii: Kraina wybrzeża", "Lonca Toprakları: Kıyı Diyarı", "Земли гильдий: Прибрежный край", "Vùng đất bang hội: Xứ Ven Biển", "أراضي النقابات: بلاد الساحل", "公會領地：海岸地帶", "गिल्ड भूमि: तटीय प्रदेश", "Terras das guildas: Terra Costeira", "Ardhi ya vikundi: Nchi ya Pwani", "Tanah serikat: Negeri Pesisir", "ดินแดนกิลด์: แดนชายฝั่ง", "Lupain ng mga guild: Lupain ng Baybayin", "ギルドの地：海岸地方", "길드 영지: 해안 지대" }),
    };
}

public static class MapLevels
{
    /// <summary>
    /// Min and Max bound IsKnown and the numeric input accepted by Resolve. GmIsland is the level
    /// that CanResume refuses unless staff is set.
    /// </summary>
    public const int Min = 1, Max = 22, GmIsland = 4;
    public static bool IsKnown(int level) => level is >= Min and <= Max;
    /// <summary>
    /// Levels 1 and 2 are never shared because of the &gt;= 3 test. Higher levels are shared unless
    /// GuildLandSite.Is reports them.
    /// </summary>
    public static bool IsSharedRoom(int level) => level >= 3 && !GuildLandSite.Is(level);
    /// <summary>
    /// Every kingdom on a shared level maps to the Yellow room, so SameRoomKingdom is true there
    /// for any two kingdoms. On levels 1 and 2 it is true only when the kingdoms are equal.
    /// </summary>
    public static KingdomId RoomKingdom(KingdomId kingdom, int level) => IsSharedRoom(level) ? KingdomId.Yellow : kingdom;
    public static string GridFile(KingdomId kingdom, int level)
        => IsSharedRoom(level) ? $"walk_shared_{level}.json" : $"walk_{kingdom.ToString().ToLowerInvariant()}_{level}.json";
    public static string? LegacyGridFile(KingdomId kingdom, int level)
        => kingdom == KingdomId.Yellow && !IsSharedRoom(level) ? $"walk_green_{level}.json" : null;
    public static bool PortalTargetAllowed(int level)
        => IsKnown(level) && !GuildArenaSite.Is(level) && !BlackKingdomSite.Is(level);
    public static bool CanResume(int level, bool staff, KingdomId? kingdom = null)
        => IsKnown(level) && !GuildArenaSite.Is(level) && (level != GmIsland || staff) && (!BlackKingdomSite.Is(level) || kingdom == KingdomId.Black);
    public static (float X, float Z) TownStart => (0, 22);
    /// <summary>
    /// This is a fixed range from 1 to 4, not tied to the Min or Max constants.
    /// </summary>
    public static bool HasTownSafeZone(int level) => level is >= 1 and <= 4;
}

/// <summary>
/// Describes one portal by its position in X and Z and the level and portal it leads to. The
/// optional flags default to false, and TargetKingdom defaults to null.
/// </summary>
public readonly record struct PortalSpec(
    float X, float Z, int TargetLevel, int TargetPortal,
    bool StaffOnly = false, bool ServerOnly = false, KingdomId? TargetKingdom = null);
