/*
 * Describes an operator entry in the XML import file. type is written as an attribute with a fixed
 * default value, and the other fields are written as child elements.
 */
using System;
using System.Xml;               //potrzebne do stworzenia XMLa
using System.Xml.Schema;        //potrzebne do stworzenia  XML
using System.Xml.Serialization; //potrzebne dla SERIALIZACJI
using System.Security;
 
 
namespace telviRio
{
	public class OperatorRecord
	{
        [XmlAttribute]
        public String type = "com.calvitro.data.DBUser";

        public Object title;
        public String phoneNumber;
        public String optima_Ope_OpeID;
        public Object surname;
        public Object name;
    }
}
