using System.Collections;
using System.Collections.Generic;

namespace Talnotia.Bridge.Service
{
    /// <summary>
    /// Error codes, response codes and the terminal's tag table. A tag is two bytes written as four
    /// hex digits. Its attribute tells how its value goes on the wire: "BCD" an amount in 6 bytes of
    /// BCD, "HEX" bytes shown as hex text, "BLOCK" a record of tags, "ANS" plain text.
    /// </summary>
    public static class DBConstants
    {
        /// <summary>
        /// Keys are the codes that DBTransactionException is built with. Where WriteLog gets an
        /// errorCode, it is the code's digits: E019 is logged with 19, E004 with 4, E005 with 5. A
        /// Hashtable gives null for a missing key, so a lookup never throws.
        /// </summary>
        public static readonly Hashtable DBErrorCodeMap = new Hashtable
        {
            { "E001", "Терминал тохируулагдаагүй байна. Эхлээд Initialize хийнэ үү." },
            { "E002", "Терминалын портын дугаар тохируулагдаагүй байна." },
            { "E003", "Терминалын портыг нээх эсвэл хаах боломжгүй байна." },
            { "E004", "Тохиргоог хадгалж чадсангүй." },
            { "E005", "Сервертэй холбогдож чадсангүй." },
            { "E006", "Терминал хүсэлтийг хүлээж аваагүй (NAK)." },
            { "E007", "Параметрыг заавал дамжуулах шаардлагатай." },
            { "E008", "Терминал өмнө нь тохируулагдсан байна." },
            { "E010", "Терминалаас ирсэн өгөгдөл буруу байна (LRC эсвэл команд)." },
            { "E016", "JSON хөрвүүлхэд алдаа гарлаа!." },
            { "E017", "Терминал хугацаандаа хариу өгсөнгүй." },
            { "E018", "Хувьсагчийн утга зөрөөтэй байна." },
            { "E019", "Терминалын програмын шинэчлэл амжилтгүй боллоо." },
            { "E020", "Програмын шинэчлэлийг шалгах эсвэл татах үед алдаа гарлаа." },
            { "E023", "Серверийн төлөв шалгалт амжилтгүй боллоо." },
            { "E025", "Гүйлгээний дүн доод хязгаараас бага байна." },
            { "E026", "Гүйлгээний дүн дээд хязгаараас их байна." },
            { "E027", "db_ref_no талбарын утга давхардаж байна." },
            { "E030", "Терминалаас хариу ирсэнгүй." },
            { "E031", "Терминал руу өгөгдөл илгээж чадсангүй." },
            { "E098", "sevice_name олдсонгүй" },
            { "E099", "Параметр буруу байна" }
        };

        /// <summary>
        /// Keys are the three-character response_code values of terminal replies. Only "000" counts
        /// as success: DBInstallingForm.Send fails on anything else. A code missing here looks up
        /// to null, and "" + null gives empty text.
        /// </summary>
        public static readonly Hashtable ResponseCodeMap = new Hashtable
        {
            { "000", "Гүйлгээ амжилттай." },
            { "003", "Худалдаачин буруу байна." },
            { "005", "Гүйлгээг зөвшөөрөөгүй." },
            { "012", "Гүйлгээ буруу байна." },
            { "013", "Дүн буруу байна." },
            { "014", "Картын дугаар буруу байна." },
            { "025", "Гүйлгээ олдсонгүй." },
            { "051", "Үлдэгдэл хүрэлцэхгүй байна." },
            { "054", "Картын хугацаа дууссан байна." },
            { "055", "Пин код буруу байна." },
            { "095", "Тооцооны дүн зөрж байна." },
            { "096", "Системийн алдаа." },
            { "D04", "Банкнаас хариу ирсэнгүй." },
            { "D05", "Терминалын өгөгдлийг задалж чадсангүй." }
        };

        /// <summary>
        /// Values of the ebarimt_response_code tag (DBEB). The codes look like those in
        /// ResponseCodeMap but mean different things, so "003" must be looked up in the map that
        /// matches its tag.
        /// </summary>
        public static readonly Hashtable EbarimtResponseCodeMap = new Hashtable
        {
            { "000", "Баримт амжилттай бүртгэгдлээ." },
            { "001", "ДДТД буруу байна." },
            { "002", "Баримтын дүн зөрж байна." },
            { "003", "Баримт өмнө нь бүртгэгдсэн байна." }
        };

        /// <summary>
        /// Keys must be four uppercase hex digits, because GetTLVFromResponse builds the key with
        /// byteToString, which prints uppercase. A tag missing here is dropped from replies as
        /// undefined_tag, fails CleanTag, and is sent as hex by tagToTLV when isBCD is set. Names
        /// become the reply's JSON property names, so two tags with one name overwrite each other.
        /// </summary>
        public static readonly Dictionary<string, TagInfo> TALNOTIA_TAG_INFOS = new Dictionary<string, TagInfo>
        {
            { "DB02", new TagInfo("pan", "ANS") },
            { "DB04", new TagInfo("amount", "BCD") },
            { "DB0B", new TagInfo("trace_no", "ANS") },
            { "DB0C", new TagInfo("txn_time", "ANS") },
            { "DB0D", new TagInfo("txn_date", "ANS") },
            { "DB16", new TagInfo("txn_type", "ANS") },
            { "DB25", new TagInfo("rrn", "ANS") },
            { "DB26", new TagInfo("approval_code", "ANS") },
            { "DB27", new TagInfo("response_code", "ANS") },
            { "DB29", new TagInfo("terminal_id", "ANS") },
            { "DB2A", new TagInfo("merchant_id", "ANS") },
            { "DB3C", new TagInfo("merchant_name", "ANS") },
            { "DB3D", new TagInfo("merchant_name_hex", "HEX") },
            { "DB81", new TagInfo("db_ref_no", "ANS") },
            { "DB85", new TagInfo("settlement_data", "HEX") },
            { "DB88", new TagInfo("password", "ANS") },
            { "DB98", new TagInfo("DB98", "HEX") },
            { "DB99", new TagInfo("DB99", "HEX") },
            { "DBA1", new TagInfo("term_app_name", "ANS") },
            { "DBA2", new TagInfo("version", "ANS") },
            { "DBA6", new TagInfo("reader_id", "ANS") },
            { "DBB1", new TagInfo("transaction", "BLOCK") },
            { "DBC1", new TagInfo("key_component_1", "HEX") },
            { "DBC2", new TagInfo("key_component_2", "HEX") },
            { "DBC3", new TagInfo("key_component_3", "HEX") },
            { "DBC4", new TagInfo("key_check_value", "HEX") },
            { "DBC5", new TagInfo("working_key", "HEX") },
            { "DBE1", new TagInfo("is_vatps", "ANS") },
            { "DBE2", new TagInfo("vatps_bill_type", "ANS") },
            { "DBE5", new TagInfo("vatps_bill_amount", "BCD") },
            { "DBE6", new TagInfo("vatps_lottery", "ANS") },
            { "DBE7", new TagInfo("ddtd", "ANS") },
            { "DBEB", new TagInfo("ebarimt_response_code", "ANS") },
            { "D835", new TagInfo("loyalty", "ANS") },
            { "D861", new TagInfo("sale_count", "ANS") },
            { "D862", new TagInfo("sale_total", "BCD") },
            { "D863", new TagInfo("void_count", "ANS") },
            { "D864", new TagInfo("void_total", "BCD") },
            { "D871", new TagInfo("register_no", "ANS") },
            { "D872", new TagInfo("last_name", "ANS") },
            { "D873", new TagInfo("first_name", "ANS") },
            { "D876", new TagInfo("nfc_card_type", "ANS") },
            { "D877", new TagInfo("card_uid", "ANS") },
            { "D878", new TagInfo("bonus_card_type", "ANS") },
            { "D879", new TagInfo("bonus_card_no", "ANS") },
            { "D881", new TagInfo("file_name", "ANS") },
            { "D882", new TagInfo("part_num", "ANS") },
            { "D883", new TagInfo("total_parts", "ANS") },
            { "D884", new TagInfo("file_data", "HEX") }
        };

        /// <summary>
        /// name is the JSON field name. attribute is "BCD", "HEX", "BLOCK" or "ANS"; any other
        /// attribute is read back as UTF-8 text.
        /// </summary>
        public class TagInfo
        {
            public string name;
            public string attribute;

            public TagInfo(string name, string attribute)
            {
                this.name = name;
                this.attribute = attribute;
            }
        }

        /// <summary>
        /// index is the offset just past this tag, where the next one starts. code is the tag's hex
        /// or "undefined_tag". value is always text: an "N2" amount, hex, JSON or plain text.
        /// </summary>
        public class TLV
        {
            public int index;
            public string name;
            public string value;
            public string code;
        }
    }
}
