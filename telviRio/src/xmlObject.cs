using System.Collections.Generic;

namespace telviRio
{
    /// <summary>
    /// Obiekt umożliwiający przenoszenie danych wejściowych XML i ich walidacji
    /// </summary>
    public class xmlObject
    {
        /// <summary>
        /// Nazwy danych
        /// </summary>
        public string name { get; set; }        
        /// <summary>
        /// Wartość danych
        /// </summary>
        public string value { get; set; }
        /// <summary>
        /// Lista ostrzeżeń
        /// </summary>
        public List<string> warnings { get; set; }
        /// <summary>
        /// Lista podatników i płatników
        /// </summary>
        public List<List<xmlObject>> podatnikPlatnicy { get; set; }
        /// <summary>
        /// Dane
        /// </summary>
        public List<xmlObject> fields { get; set; }
        /// <summary>
        /// Tworzenie obiektu dla zwykych danych wejściowych
        /// </summary>
        /// <param name="name">Nazwa pola</param>
        /// <param name="value">Wartość pola</param>
        public xmlObject(string name, string value)
        {
            this.name = name;
            this.value = value;                
        }
        /// <summary>
        /// Tworzenie obiektu dla ostrzeżeń
        /// </summary>
        /// <param name="warnings">Lista ostrzeżeń</param>
        public xmlObject(List<string> warnings)
        {
            this.name = "warnings";
            this.warnings = warnings;
        }
        /// <summary>
        /// Tworzenie obiektu dla listy podatników i płatników
        /// </summary>
        /// <param name="podatnikPlatnicy">Lista podatników lub płatników</param>
        public xmlObject(List<List<xmlObject>> podatnikPlatnicy)
        {
            this.name = "podatnkPlatnicy";
            this.podatnikPlatnicy = podatnikPlatnicy;
        }
        /// <summary>
        /// Tworzenie obiektu dla pojedyńczego podatnika lub płatnika
        /// </summary>
        /// <param name="fields">Lista pól podatnika lub płatnika</param>
        public xmlObject(List<xmlObject> fields)
        {
            this.name = "fields";
            this.fields = fields;
        }
    }
}
