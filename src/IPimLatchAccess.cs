namespace Keysight.ObtPhysics
{
    ///<summary>
    ///Interface declares methods to interface to the generic Latch code
    ///</summary>
    public interface IPimLatchAccess
    {
        ///<summary>
        ///Accesses the  Latch Mutex status Lock
        ///</summary>
        ///<value>True or False on the Lock status if the latch is protected</value>
        bool Lock { get; set; }

        ///<summary>
        ///Gets the number of elements accessed in each Latch.
        ///</summary>
        ///<value>The latch size.</value>
        int NumberOfElements { get; }
    
        ///<summary>
        ///Streams continuous data from the FPGA circular buffer so the absolute latch value will never be read nor set  
        ///</summary>
        ///<value>True or False on the ContinuousDataStream status</value>
        bool ContinuousDataStream { get; }
    
        ///<summary>
        ///Gets the value of the latch
        ///</summary>
        ///<value>The latch value.</value>
        ulong Value { get; }

        ///<summary>
        ///Sets the value of the latch.
        ///</summary>
        ///<param name="value">The value.</param>
        bool Set(ulong value);
    }
}
