/*
 * Describes one company (profile) in the XML import file and the people and companies read for it.
 * The fields are written by XmlSerializer as child elements of ImportData; every value is text.
 */
using System;
using System.Collections.Generic;

namespace telviRio
{
    public class ProfileRecord
    {
        public String title;
        public String NIP;
        public String externalId;
        public List<PersonCompanyRecord> PersonCompanyList = new List<PersonCompanyRecord>();
    }

    public class PersonCompanyRecord
    {
        public String ID_Knt_KntId;
        public String ID_KnO_KnOId;
        public String ID_PRE_PreId;
        public String czyFirma;
        public String czyPESEL;
        public String RodzajPodatnika;
        public String nazwa;
        public String nazwaPelna;
        public String NIP;
        public String REGON;
        public String PESEL;
        public String KodUrzedu;
        public String KodZUS;
        public String KodNFZ;
        public String WydzialGospodarczy;
        public String nrWpisuDoEwidencji;

        public String plec;
        public String nazwisko;
        public String pierwszeImie;
        public String drugieImie;
        public String nazwiskoRodowe;
        public String imieOjca;
        public String imieMatki;
        public String nazwiskoRodoweMatki;
        public String dataUrodzenia;
        public String miejsceUrodzenia;
        public String obywatelstwo;
        public String stanCywilny;
        public String zawod;
        public String DONumer;
        public String DOData;
        public String DOWydanyPrzez;

        public String KodKraju;
        public String Kraj;
        public String Wojewodztwo;
        public String Powiat;
        public String Gmina;
        public String Ulica;
        public String NrDomu;
        public String NrLokalu;
        public String Miejscowosc;
        public String KodPocztowy;
        public String Poczta;
        public String DodatkoweInfo;

        public String krajZameldowanie;
        public String WojewodztwoZameldowanie;
        public String PowiatZameldowanie;
        public String GminaZameldowanie;
        public String UlicaZameldowanie;
        public String NrDomuZameldowanie;
        public String NrLokaluZameldowanie;
        public String MiejscowoscZameldowanie;
        public String KodPocztowyZameldowanie;
        public String PocztaZameldowanie;

        public String KrajKor;
        public String WojewodztwoKor;
        public String PowiatKor;
        public String GminaKor;
        public String UlicaKor;
        public String NrDomuKor;
        public String NrLokaluKor;
        public String MiejscowoscKor;
        public String KodPocztowyKor;
        public String PocztaKor;

        public String KodKrajuDzial;
        public String WojewodztwoDzial;
        public String PowiatDzial;
        public String GminaDzial;
        public String UlicaDzial;
        public String NrDomuDzial;
        public String NrLokaluDzial;
        public String MiejscowoscDzial;
        public String KodPocztowyDzial;
        public String PocztaDzial;

        public String Telefon;
        public String TelefonGSM;
        public String Faks;
        public String Mail;
        public String WWW;
        public String Rachunek;
        public String IBAN;
        public String NazwaBanku;

        public String pierwszeImiePrzedst;
        public String nazwiskoPrzedst;
        public String telefonPrzedst;
        public String mailPrzedst;
    }
}
