// 家計簿アップデート | 2026/07/14
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace HouseholdLedger {
}
