namespace IxveVel
{
    /// <summary>
    /// The targets that ELLATECConnection.GetConnectionString knows. none (0) means no connection,
    /// other a connection given by the caller.
    /// </summary>
    public enum eWellKnownConnections
    {
        none = 0,
        idpbw, sap, as400, hrm3, rebus, classif, hrmold, ies, calnelor, infoplan, cherwell, crm,
        physicalassets, lansweeper, pt_calnelor, verimet, hph_bubbler, toestellen, edos, edoslocal,
        sckcenmasterdata, sckcenmasterdatal3, app2app, MDToegangL4, vacancy, hscommon, app2appL3,
        MDToegangL3, hph_vrijgave, phoneBook,
        other
    }
}
