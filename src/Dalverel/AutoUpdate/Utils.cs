using System.ComponentModel.Design;


namespace Dalverel.AutoUpdate
{
}
