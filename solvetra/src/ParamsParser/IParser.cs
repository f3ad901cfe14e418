/*
 * Contract with settable login and password strings and a parse method that takes a string array.
 */
using System;

namespace solvetra.ParamsParser
{
    public interface IParser
    {
        string epuapLogin { get; set; }
        string epuapPass { get; set; }
        void parse(String[] args);
    }
}
