/*
 * Binds a named field of a data source's current target: reads wrap Source.Target and Name in a
 * Part for Cal.PartValue, writes pass both to Cal.BindSetValue.
 */
using System.Windows.Forms;
namespace Calnodex.Control
{
    public class BindItemField : Bind
    {
        public BindItemField(DataSource source, string name)
        {
            this.Source = source;
            this.Name = name;
        }

        public override object GetValue()
        {
            Part p = new Part();
            p.Value = Source.Target;
            p.Name = Name;
            return Cal.PartValue(p);
        }

        public override void SetValue(object value)
        {
            Cal.BindSetValue(Source.Target, Name, value);
        }
    }//endclass
}//endnamespace
