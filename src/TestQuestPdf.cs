/*
 * Sets QuestPDF's global license to Community when Test is called.
 */
using QuestPDF;

namespace TorriBex
{
    public class TestQuestPdf
    {
        public static void Test()
        {
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        }
    }
}
