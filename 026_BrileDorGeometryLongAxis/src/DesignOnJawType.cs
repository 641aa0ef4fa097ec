namespace BrileDor.Geometry.LongAxis
{
    /// <summary>
    /// Kind of tooth a long axis is found for, numbered from the incisor back.
    /// </summary>
    public enum DesignOnJawType
    {
        Incisor = 1,
        Second_Incisor = 2,
        Canine = 3,
        First_Premolar = 4,
        Second_Premolar = 5,
        First_Molar = 6,
        Second_Molar = 7,
        Third_Molar = 8
    }
}
