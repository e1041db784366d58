using System.Collections.Generic;
using System.Xml.Serialization;

namespace Siemens.VirtualCommisioning.SVCCOA
{
    //! a command message: its name and its parameters, as XSD/svccoa.xsd describes it
    public class command
    {
        [XmlAttribute]
        public string name;

        [XmlElement("parameter")]
        public List<parameter> parameters = new List<parameter>();
    }

    public class parameter
    {
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string value;
    }
}
