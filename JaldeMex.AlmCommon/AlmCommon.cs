namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections.Generic;

}
