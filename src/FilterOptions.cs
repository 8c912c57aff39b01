/*
 * Option objects that tag themselves with a filter kind: each subclass constructor sets the shared
 * m_Class value, and the RBL variant also carries two scan flags.
 */
namespace MWP_API
{
  public class FilterOptionsBase
  {
    /// <summary>
    /// Stays at its default when the base class is created directly.
    /// </summary>
    public FilterOptionsClass m_Class;
  }

  public class FilterOptionsBayes : FilterOptionsBase
  {
    public FilterOptionsBayes()
    {

      m_Class = FilterOptionsClass.Bayes;

    }
  }

  public class FilterOptionsFA : FilterOptionsBase
  {
    public FilterOptionsFA()
    {

      m_Class = FilterOptionsClass.FirstAlert;

    }
  }

  public class FilterOptionsRBL : FilterOptionsBase
  {
    public bool m_DeepScan =false;
    public bool m_ExitOnHit = false;

    /// <summary>
    /// Both flags must be passed, so the false field initialisers are always overwritten.
    /// </summary>
    public FilterOptionsRBL( bool DeepScan, bool ExitOnHit)
    {
      m_Class    = FilterOptionsClass.RBL;
      m_DeepScan = DeepScan;
      m_ExitOnHit=  ExitOnHit;
    }
  }

  public class FilterOptionsRegEx : FilterOptionsBase
  {
    public FilterOptionsRegEx()
    {

      m_Class = FilterOptionsClass.RegEx;

    }
  }



  public class FilterOptionsLists : FilterOptionsBase
  {
    public FilterOptionsLists()
    {

      m_Class = FilterOptionsClass.Lists;

    }
  }


}
