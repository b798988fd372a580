namespace CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// The root name and tempuri namespace must match the element the server returns, or
    /// Deserialize throws.
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace = "http://tempuri.org/", ElementName = "GetAllMappedSoftwareResult")]
    public class GetAllMappedSoftwareResult
    {
        /// <summary>
        /// Stays null when the reply has no Products element. doAction treats that as failure.
        /// </summary>
        [XmlArray("Products")]
        [XmlArrayItem("Product", Type = typeof(Product))]
        public Product[] Products { get; set; }
    }

    /// <summary>
    /// Running is read from an attribute and the rest from child elements, so the server XML must
    /// keep that shape.
    /// </summary>
    [Serializable]
    public class Product 
    {
        //True if the package is already installed
        [XmlAttribute("Running")]
        public bool Running { get; set; }

        //Identifies the product in question
        [XmlElement("Name")]
        public string Name { get; set; }

        //Represents the package idn
        [XmlElement("PackageID")]
        public Int32 PackageID { get; set; }

        //Identifies that a package is critical, the user may not deselect the package
        [XmlElement("Critical")]
        public bool Critical { get; set; }

        //Whether or not the package has been selected by the user
        [XmlElement("Selected")]
        public bool Selected { get; set; }

        //Whether or not user is allowed to change critical setting
        [XmlElement("Customizable")]
        public bool Customizable { get; set; }
    }
}
