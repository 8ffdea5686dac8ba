/*
 * Declares a converter whose Convert method accepts a DataSet and returns nothing.
 */
using System.Data;

public class DataToCSV
{
    public DataToCSV()
    {
    }

    public void Convert(DataSet Tables)
    {
        

    }

}
