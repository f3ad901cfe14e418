/*
 * Holds form values in fields named p1_ to p151_subfield_1, plus a few others, all as plain
 * strings for XmlSerializer. Each public field becomes a child element named exactly after the
 * field, so renaming a field renames its element in the output; the type field is written as an
 * attribute instead. Nothing here converts or checks values, so amounts and codes go out as
 * whatever text was assigned.
 */
using System;
using System.Xml;               //potrzebne do stworzenia XMLa
using System.Xml.Schema;        //potrzebne do stworzenia  XML
using System.Xml.Serialization; //potrzebne dla SERIALIZACJI
using System.Security;


namespace telviRio
{
    public class PIT37FormFields
    {
        /// <summary>
        /// This fixed default is written as an attribute of the serialized element rather than as a
        /// child element, and every new instance carries the same value.
        /// </summary>
        [XmlAttribute]
        public String type = "com.calvitro.data.FormFields";

        /// <summary>
        /// XmlSerializer leaves a null string field out of the XML instead of writing an empty
        /// element, so only assigned fields appear.
        /// </summary>
        public String typ;
        public String p1_;
        /// <summary>
        /// Names keep their trailing underscores and _subfield_N suffixes, so p1_3_subfield_ and
        /// p1_3_subfield_2 are two separate elements with those literal names.
        /// </summary>
        public String p1_3_subfield_;
        public String p1_3_subfield_2;
        public String p1_3_subfield_3;
        public String p2_;
        public String p2_3_subfield_;
        public String p2_3_subfield_2;
        public String p2_3_subfield_3;
        public String p6_;
        public String p7;
        public String p8;
        public String p9_subfield_0;
        public String p10_;
        public String p11;
        public String p12;
        public String p13;
        public String p14;
        public String p15;
        public String p16;
        public String p17;
        public String p18;
        public String p19;
        public String p20;

        public String p21;
        public String p22;
        public String p23;
        public String p24;
        public String p25;
        public String p26;
        public String p27;
        public String p28;
        public String p29;
        public String p30;
        public String p31;
        public String p32;
        public String p33;
        public String p34;
        public String p35;
        public String p36;
        public String p37_subfield_1;
        public String p38_subfield_1;
        public String p42;
        public String p43_subfield_1;


        public String p41;
        public String p44;
        public String p46;
        public String p47_subfield_1;
        public String p47_subfield_2;
        public String p48_subfield_1;
        public String p48_subfield_2;
        public String p51_subfield_1;
        public String p51_subfield_2;
        public String p52_subfield_1;
        public String p53;

        public String p57;
        public String p58_subfield_1;
        public String p56;
        public String p59_subfield_1;
        public String p59_subfield_2;
        public String p59_subfield_3;
        public String p59_subfield_4;
        public String p60_subfield_1;
        public String p60_subfield_2;
        public String p63_subfield_1;
        public String p63_subfield_2;
        public String p63_subfield_3;
        public String p63_subfield_4;

        public String p68_subfield_1;
        public String p69_subfield_1;

        public String p73;
        public String p74_subfield_1;
        public String p72;

        public String p75;

        public String p77;
        public String p78_subfield_1;
        public String p78_subfield_2;
        public String p79_subfield_1;
        public String p79_subfield_2;
        public String p82_subfield_1;
        public String p82_subfield_2;
        public String p83_subfield_1;
        public String p84;


        public String p88;
        public String p89_subfield_1;
        public String p87;
        public String p90_subfield_1;
        public String p90_subfield_2;
        public String p90_subfield_3;
        public String p90_subfield_4;
        public String p91_subfield_1;
        public String p91_subfield_2;
        public String p94_subfield_1;
        public String p94_subfield_2;
        public String p94_subfield_3;
        public String p94_subfield_4;
        public String p99_subfield_1;
        public String p100_subfield_1;
        public String p101_subfield_1;
        public String p102_subfield_1;
        /// <summary>
        /// odliczenia1, and odliczenia2 further down, sit among the numbered fields but serialize
        /// the same way, each as its own element.
        /// </summary>
        public String odliczenia1;
        public String p105_subfield_1;
        public String p106_subfield_1;
        public String p107_subfield_1;
        public String p108;
        public String p114;
        public String p116_subfield_1;
        public String p117_subfield_1;
        public String p118_subfield_1;
        public String p119_subfield_1;
        public String odliczenia2;
        public String p120_subfield_1;
        public String p121_subfield_1;
        public String p123;
        public String p130_subfield_1;
        public String p131_subfield_1;
        public String p132;
        public String p133;
        public String p136;
        public String p137;
        /// <summary>
        /// rect2783 and rect2783_4 are ordinary string fields, and their names go into the XML
        /// unchanged.
        /// </summary>
        public String rect2783;
        public String rect2783_4;
        public String p141;
        public String p140;
        public String p142;
        public String p143;
        public String p144;
        public String p145;
        public String p146_;
        public String p147_;
        /// <summary>
        /// p148p151_subfield_0 is one field whose name is written whole, not split into p148 and
        /// p151.
        /// </summary>
        public String p148p151_subfield_0;
        public String p151_subfield_1;
    }
}
