/*
 * Maps a nested XML document onto plain classes that XmlSerializer fills on read and turns back
 * into XML on write. Each nested class stands for one element, and its properties become child
 * elements or attributes through XmlElement and XmlAttribute. Most classes are reached only
 * through a parent property, and the wide Px, Item and Leg classes gather every member their
 * element can carry. Leaf values stay as strings, so any numeric parsing and culture handling
 * happens in the caller. Repeated item elements come in only through the lists of Runway_map_,
 * Wpt_list_ and Icao_list_.
 */
using System.Collections.Generic;

namespace CyvaNia
{

    /// <summary>
    /// Declares no members of its own and only groups the nested types, so a caller hands
    /// XmlSerializer a name such as xplane11fml.Route or xplane11fml.Px.
    /// </summary>
    public class xplane11fml
    {
        /// <summary>
        /// XmlRoot sets the element name only when this type is the root passed to XmlSerializer;
        /// under Leg_cache_data_ the name comes from that property's XmlElement, which here is the
        /// same trkToWpt.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "trkToWpt")]
        public class TrkToWpt
        {

            /// <summary>
            /// ElementName is given outright, so renaming the C# property leaves the XML unchanged,
            /// while editing the string changes which element is read. An absent rad_ leaves null,
            /// and an empty &lt;rad_/&gt; gives an empty string, so a parser must handle the two
            /// cases separately.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "rad_")]
            public string Rad_ { get; set; }

            /// <summary>
            /// class_id, tracking_level and version are kept as opaque attribute strings. Nothing
            /// in these classes reads or checks them, and XmlSerializer writes a string attribute
            /// back only when it is not null.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Has the same shape as TrkToWpt, but the value element is m_rep instead of rad_, so
        /// reading one element with the other type would leave the value null.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "distToWptNM")]
        public class DistToWptNM
        {

            /// <summary>
            /// For &lt;distToWptNM&gt;&lt;m_rep&gt;12.5&lt;/m_rep&gt;&lt;/distToWptNM&gt; this
            /// holds "12.5"; turning it into a number is left to the caller.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// A third copy of the rad_-plus-attributes shape, kept as its own class bound to
        /// trkAngleDiff; an edit to one copy does not carry over to the others.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "trkAngleDiff")]
        public class TrkAngleDiff
        {

            [System.Xml.Serialization.XmlElement(ElementName = "rad_")]
            public string Rad_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Shared by MagVar, Magvar_ and Var_ as their AngularDifference child. It declares no
        /// attributes, so XmlSerializer drops any attributes on that element when reading.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "AngularDifference")]
        public class AngularDifference
        {

            [System.Xml.Serialization.XmlElement(ElementName = "rad_")]
            public string Rad_ { get; set; }
        }

        /// <summary>
        /// Pairs an AngularDifference with a ref_ string and adds the three attributes. Magvar_ and
        /// Var_ repeat the same two children without attributes, and this form is reached only
        /// through Leg_cache_data_.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "magVar")]
        public class MagVar
        {

            [System.Xml.Serialization.XmlElement(ElementName = "AngularDifference")]
            public AngularDifference AngularDifference { get; set; }

            /// <summary>
            /// ref_ is kept word for word, and nothing here combines it with the AngularDifference
            /// value.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "ref_")]
            public string Ref_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Groups four wrapped values: trkToWpt, distToWptNM, trkAngleDiff and magVar. Item, Leg
        /// and Preserved_ppos_ all reuse it unchanged, so changing its shape changes how all three
        /// read.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "leg_cache_data_")]
        public class Leg_cache_data_
        {

            /// <summary>
            /// When the trkToWpt element is absent this stays null rather than holding an empty
            /// object, as does every nested wrapper here. Code walking down a chain such as
            /// Leg_cache_data_.TrkToWpt.Rad_ therefore needs a null check at each step.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "trkToWpt")]
            public TrkToWpt TrkToWpt { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "distToWptNM")]
            public DistToWptNM DistToWptNM { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "trkAngleDiff")]
            public TrkAngleDiff TrkAngleDiff { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "magVar")]
            public MagVar MagVar { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Wraps the m_rep text of speed_restriction_kts_ and keeps the three attributes, which its
        /// sibling Altitude_restriction2_ft_ does not.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "speed_restriction_kts_")]
        public class Speed_restriction_kts_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Has the same shape as Speed_restriction_kts_ and is kept separate only so that it binds
        /// its own element name.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "altitude_restriction1_ft_")]
        public class Altitude_restriction1_ft_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Holds only m_rep, so attributes on altitude_restriction2_ft_ are not captured, and
        /// writing this object emits none.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "altitude_restriction2_ft_")]
        public class Altitude_restriction2_ft_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Gathers three wrapped values (one speed, two altitude) and five plain-text fields. Item,
        /// Leg and Preserved_ppos_ all share this one type for their restriction_ child.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "restriction_")]
        public class Restriction_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "speed_restriction_kts_")]
            public Speed_restriction_kts_ Speed_restriction_kts_ { get; set; }

            /// <summary>
            /// The restriction-type strings sit beside the value wrappers, not inside them, and
            /// nothing here links a type string to any particular value.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "speed_restriction_type_")]
            public string Speed_restriction_type_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "altitude_restriction1_ft_")]
            public Altitude_restriction1_ft_ Altitude_restriction1_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "altitude_restriction2_ft_")]
            public Altitude_restriction2_ft_ Altitude_restriction2_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "altitude_restriction_type_")]
            public string Altitude_restriction_type_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "overfly_restriction_")]
            public string Overfly_restriction_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "turn_restriction_")]
            public string Turn_restriction_ { get; set; }

            /// <summary>
            /// The overfly, turn and bank values stay as text, so
            /// &lt;bank_limit_deg_&gt;25&lt;/bank_limit_deg_&gt; gives "25", and an absent element
            /// gives null.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "bank_limit_deg_")]
            public string Bank_limit_deg_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Wraps a rad_ string with the three attributes. LatLonPair, Airport_datum_ and Dme_loc_
        /// all use it, so a change here affects all three positions.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "lat_")]
        public class Lat_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "rad_")]
            public string Rad_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Mirrors Lat_ under the lon_ name. The two shapes are identical, and they are separate
        /// types only because each is bound to its own element.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "lon_")]
        public class Lon_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "rad_")]
            public string Rad_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Combines lat_ and lon_ with the three attributes. Waypoint and Px each hold one directly
        /// under the LatLonPair element name.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "LatLonPair")]
        public class LatLonPair
        {

            [System.Xml.Serialization.XmlElement(ElementName = "lat_")]
            public Lat_ Lat_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "lon_")]
            public Lon_ Lon_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Has the same two children as MagVar but no attributes; Waypoint and Px use this form for
        /// magvar_.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "magvar_")]
        public class Magvar_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "AngularDifference")]
            public AngularDifference AngularDifference { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ref_")]
            public string Ref_ { get; set; }
        }

        /// <summary>
        /// Describes a point by a LatLonPair, several identifier and type strings and a Magvar_. It
        /// appears under Second and Px, and Px also declares these same members directly, so
        /// waypoint fields are read whether or not they are wrapped in a Waypoint element.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "Waypoint")]
        public class Waypoint
        {

            [System.Xml.Serialization.XmlElement(ElementName = "LatLonPair")]
            public LatLonPair LatLonPair { get; set; }

            /// <summary>
            /// The identifier and name fields are plain text; &lt;name_/&gt; yields an empty
            /// string, which differs from the null left by an absent name_.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "id_")]
            public string Id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "name_")]
            public string Name_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "apt_id_")]
            public string Apt_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "country_id_")]
            public string Country_id_ { get; set; }

            /// <summary>
            /// type1_ through type3_ are three independent strings, and nothing here checks or
            /// combines them.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "type1_")]
            public string Type1_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type2_")]
            public string Type2_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type3_")]
            public string Type3_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "usage_")]
            public string Usage_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "usage_rnav_")]
            public string Usage_rnav_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "magvar_")]
            public Magvar_ Magvar_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }

            /// <summary>
            /// Unlike Px, Waypoint declares no object_id_reference member, so such an attribute on
            /// a Waypoint element is dropped when reading.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id")]
            public string Object_id { get; set; }
        }

        /// <summary>
        /// Holds only m_rep and declares no attributes, so reading and writing keep just the inner
        /// text.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "elevation_ft_")]
        public class Elevation_ft_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Has the same m_rep-only shape as Elevation_ft_ and is bound to transition_alt_ft_
        /// through the property that holds it in Px.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "transition_alt_ft_")]
        public class Transition_alt_ft_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Another m_rep-only wrapper, separate from Transition_alt_ft_ only by the element name it
        /// binds.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "transition_level_ft_")]
        public class Transition_level_ft_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Unlike Elevation_ft_ and the two transition wrappers beside it in Px, this one also
        /// keeps class_id, tracking_level and version.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "longest_rwy_length_m_")]
        public class Longest_rwy_length_m_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Length_, Width_, Threshold_elevation_, Threshold_crossing_height_ and
        /// Displaced_threshold_ share this m_rep-only shape, and each appears only as a child of
        /// Second.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "length_")]
        public class Length_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "width_")]
        public class Width_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "threshold_elevation_")]
        public class Threshold_elevation_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "threshold_crossing_height_")]
        public class Threshold_crossing_height_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// A rad_ wrapper with the three attributes, reused as the FauxMagTrack child of Hdg_,
        /// Theta_ and Loc_front_course_.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "FauxMagTrack")]
        public class FauxMagTrack
        {
            [System.Xml.Serialization.XmlElement(ElementName = "rad_")]
            public string Rad_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Pairs a FauxMagTrack with a ref_ string, the same two children as Theta_ and
        /// Loc_front_course_. Of those three, only Hdg_ keeps the attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "hdg_")]
        public class Hdg_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "FauxMagTrack")]
            public FauxMagTrack FauxMagTrack { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ref_")]
            public string Ref_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "displaced_threshold_")]
        public class Displaced_threshold_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Holds the second half of an item's first/second pair. It nests a Waypoint, five m_rep
        /// wrappers and an Hdg_ among plain-text fields such as ils_id_, surface_ and status_.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "second")]
        public class Second
        {

            [System.Xml.Serialization.XmlElement(ElementName = "Waypoint")]
            public Waypoint Waypoint { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "length_")]
            public Length_ Length_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "width_")]
            public Width_ Width_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ils_id_")]
            public string Ils_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "threshold_elevation_")]
            public Threshold_elevation_ Threshold_elevation_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "threshold_crossing_height_")]
            public Threshold_crossing_height_ Threshold_crossing_height_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "surface_")]
            public string Surface_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "status_")]
            public string Status_ { get; set; }

            /// <summary>
            /// Apart from Waypoint, Hdg_ is the only child type of Second that declares attributes;
            /// the five m_rep wrappers declare none.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "hdg_")]
            public Hdg_ Hdg_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "cat_")]
            public string Cat_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "gradient_")]
            public string Gradient_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "tch_val_ind_")]
            public string Tch_val_ind_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "displaced_threshold_")]
            public Displaced_threshold_ Displaced_threshold_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }

            /// <summary>
            /// object_id is stored as text here, and nothing in these classes links it to any
            /// class_id_reference or object_id_reference elsewhere.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id")]
            public string Object_id { get; set; }
        }

        /// <summary>
        /// One class serves every item element. It can hold a first/second pair, a flat set of leg
        /// fields, a wrapped Leg, or name_, rt_type_ and level_ strings. XmlSerializer fills
        /// whichever members match the child elements present and leaves the rest null, so callers
        /// tell the cases apart by which members are set.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "item")]
        public class Item
        {

            /// <summary>
            /// Holds the key text of a pair entry: for
            /// &lt;item&gt;&lt;first&gt;X&lt;/first&gt;&lt;second&gt;…&lt;/second&gt;&lt;/item&gt;,
            /// First is "X" and Second holds the parsed record.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "first")]
            public string First { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "second")]
            public Second Second { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }

            /// <summary>
            /// From here through Rho_, the members match those of Leg and Preserved_ppos_ one for
            /// one, so leg fields placed directly inside item are read the same way as those in a
            /// Leg element.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "leg_cache_data_")]
            public Leg_cache_data_ Leg_cache_data_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "restriction_")]
            public Restriction_ Restriction_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "flag_")]
            public string Flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "attr_flag_")]
            public string Attr_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "func_flag_")]
            public string Func_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type_flag_")]
            public string Type_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "special_flag_")]
            public string Special_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "approach_flag_")]
            public string Approach_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "lat_lon_")]
            public Lat_lon_ Lat_lon_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "via_id_")]
            public string Via_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "actual_")]
            public Actual_ Actual_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "estimated_")]
            public Estimated_ Estimated_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rnp_")]
            public Rnp_ Rnp_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "obs_")]
            public string Obs_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vtf_")]
            public string Vtf_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "recommended_navaid_")]
            public Recommended_navaid_ Recommended_navaid_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "theta_")]
            public Theta_ Theta_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rho_")]
            public Rho_ Rho_ { get; set; }

            /// <summary>
            /// class_id_reference and object_id are separate from class_id and are stored as text;
            /// nothing here matches them against other elements.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id_reference")]
            public string Class_id_reference { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id")]
            public string Object_id { get; set; }

            /// <summary>
            /// Filled only when the item wraps its fields in a Leg element. The flat leg members
            /// above stay null then, unless the item also carries those elements directly.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "Leg")]
            public Leg Leg { get; set; }

            /// <summary>
            /// name_, rt_type_ and level_ are plain strings on the same class, so an item with only
            /// these elements leaves every leg and pair member null.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "name_")]
            public string Name_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rt_type_")]
            public string Rt_type_ { get; set; }


            [System.Xml.Serialization.XmlElement(ElementName = "level_")]
            public string Level_ { get; set; }
        }


        /// <summary>
        /// Because Item uses XmlElement rather than XmlArray, each item sits directly under
        /// runway_map_ with no wrapper element, next to count and item_version.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "runway_map_")]
        public class Runway_map_
        {

            /// <summary>
            /// Count is stored as its text and stands apart from the list: the list's length is the
            /// number of item elements read, whatever count holds.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "count")]
            public string Count { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "item_version")]
            public string Item_version { get; set; }

            /// <summary>
            /// Entries use the same Item type as Wpt_list_, so any change to Item changes how both
            /// lists read.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "item")]
            public List<Item> Item { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Reads count and item_version as text along with the three attributes; these are the only
        /// members it declares.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "parking_map_")]
        public class Parking_map_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "count")]
            public string Count { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "item_version")]
            public string Item_version { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Declares the same members as Parking_map_ and is bound to landing_aids_.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "landing_aids_")]
        public class Landing_aids_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "count")]
            public string Count { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "item_version")]
            public string Item_version { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Pairs lat_ and lon_ the way LatLonPair does, but without LatLonPair's three attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "airport_datum_")]
        public class Airport_datum_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "lat_")]
            public Lat_ Lat_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "lon_")]
            public Lon_ Lon_ { get; set; }
        }


        /// <summary>
        /// A single wide class for every px element. It holds airport members from elevation_ft_ to
        /// airport_datum_, the same waypoint members as Waypoint, and frequency, flag and wrapped
        /// measurement members. A given px fills only the members whose elements it contains.
        /// Lat_lon_, Recommended_navaid_, Adep_, Ades_ and Fas_ each hold one.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "px")]
        public class Px
        {

            /// <summary>
            /// Px can hold a nested Waypoint and also the waypoint fields directly from LatLonPair
            /// onward, so the same kind of data may arrive in either place depending on the input.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "Waypoint")]
            public Waypoint Waypoint { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "elevation_ft_")]
            public Elevation_ft_ Elevation_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "transition_alt_ft_")]
            public Transition_alt_ft_ Transition_alt_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "transition_level_ft_")]
            public Transition_level_ft_ Transition_level_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "longest_rwy_length_m_")]
            public Longest_rwy_length_m_ Longest_rwy_length_m_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "longest_rwy_direction_")]
            public string Longest_rwy_direction_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "longest_rwy_surface_")]
            public string Longest_rwy_surface_ { get; set; }

            /// <summary>
            /// Among the three maps held by Px, only runway_map_ has an item list; parking_map_ and
            /// landing_aids_ carry counts and attributes only.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "runway_map_")]
            public Runway_map_ Runway_map_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "active_runway_id")]
            public string Active_runway_id { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "parking_map_")]
            public Parking_map_ Parking_map_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "true_course_procedures_")]
            public string True_course_procedures_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "landing_aids_")]
            public Landing_aids_ Landing_aids_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "airport_datum_")]
            public Airport_datum_ Airport_datum_ { get; set; }
            /// <summary>
            /// class_id, tracking_level, version, object_id, class_id_reference and
            /// object_id_reference are all captured on px as text.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id")]
            public string Object_id { get; set; }

            /// <summary>
            /// From here to magvar_, the member and element names match Waypoint's one for one, so
            /// edits to either set need mirroring.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "LatLonPair")]
            public LatLonPair LatLonPair { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "id_")]
            public string Id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "name_")]
            public string Name_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "apt_id_")]
            public string Apt_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "country_id_")]
            public string Country_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type1_")]
            public string Type1_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type2_")]
            public string Type2_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type3_")]
            public string Type3_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "usage_")]
            public string Usage_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "usage_rnav_")]
            public string Usage_rnav_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "magvar_")]
            public Magvar_ Magvar_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id_reference")]
            public string Class_id_reference { get; set; }

            /// <summary>
            /// The frequency and flag members are plain strings kept exactly as read, so
            /// &lt;frequency_&gt;11010&lt;/frequency_&gt; gives "11010".
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "frequency_")]
            public string Frequency_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ndb_flag_")]
            public string Ndb_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vor_flag_")]
            public string Vor_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "loc_flag_")]
            public string Loc_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "tacan_flag_")]
            public string Tacan_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "sabh_flag_")]
            public string Sabh_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "marine_beacon_flag_")]
            public string Marine_beacon_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "marker_flag_")]
            public string Marker_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ils_cat_")]
            public string Ils_cat_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "gs_flag_")]
            public string Gs_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "dme_flag_")]
            public string Dme_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "sbas_flag_")]
            public string Sbas_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "gls_flag_")]
            public string Gls_flag_ { get; set; }

            /// <summary>
            /// Of the wrapper types from range_ to course_width_at_tc_, only Gs_inclination_
            /// declares attributes; the others keep just their child elements.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "range_")]
            public Range_ Range_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "elevation_")]
            public Elevation_ Elevation_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "exclude_from_autotune_")]
            public string Exclude_from_autotune_ { get; set; }

            /// <summary>
            /// var_ has the same AngularDifference-plus-ref_ shape as Magvar_ but is a separate
            /// type, so the two can be changed independently.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "var_")]
            public Var_ Var_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "loc_front_course_")]
            public Loc_front_course_ Loc_front_course_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "gs_inclination_")]
            public Gs_inclination_ Gs_inclination_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rangepower_ndb_")]
            public string Rangepower_ndb_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rangepower_vhf_")]
            public string Rangepower_vhf_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "additional_")]
            public string Additional_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "merit_")]
            public string Merit_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "dme_svolume_")]
            public string Dme_svolume_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "collocated_")]
            public string Collocated_ { get; set; }

            /// <summary>
            /// dme_loc_ repeats the lat_/lon_ pair in its own type instead of reusing LatLonPair,
            /// so it has no attributes of its own.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "dme_loc_")]
            public Dme_loc_ Dme_loc_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "dme_elev_")]
            public Dme_elev_ Dme_elev_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "dme_bias_")]
            public Dme_bias_ Dme_bias_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "loc_displacement_")]
            public Loc_displacement_ Loc_displacement_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "tch_")]
            public Tch_ Tch_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "course_width_at_tc_")]
            public Course_width_at_tc_ Course_width_at_tc_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "provider_")]
            public string Provider_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "path_point_ati_")]
            public string Path_point_ati_ { get; set; }

            /// <summary>
            /// Nothing in these classes follows an object_id_reference to the object_id it names;
            /// both are kept as plain text.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id_reference")]
            public string Object_id_reference { get; set; }
        }

        /// <summary>
        /// Wraps one px with the three attributes; Item, Leg and Preserved_ppos_ each use it for
        /// their lat_lon_ member.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "lat_lon_")]
        public class Lat_lon_
        {

            /// <summary>
            /// Null when lat_lon_ has no px child; otherwise the whole wide Px is filled from it.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "px")]
            public Px Px { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Speed_kias_, Speed_ktas_, Altitude_ft_, Cummulative_fuel_consumed_ and Overfly_time_
        /// share this m_rep-only shape, and Actual_ and Estimated_ both use them.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "speed_kias_")]
        public class Speed_kias_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "speed_ktas_")]
        public class Speed_ktas_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "altitude_ft_")]
        public class Altitude_ft_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Fuel_use_on_leg_, Time_on_leg_ and Vsr_ keep the three attributes, while the other
        /// wrappers used by Actual_ and Estimated_ do not.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "fuel_use_on_leg_")]
        public class Fuel_use_on_leg_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "time_on_leg_")]
        public class Time_on_leg_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "cummulative_fuel_consumed_")]
        public class Cummulative_fuel_consumed_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "overfly_time_")]
        public class Overfly_time_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "vsr_")]
        public class Vsr_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Has the same eleven children as Estimated_; the only difference is that Actual_ also
        /// captures class_id, tracking_level and version.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "actual_")]
        public class Actual_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "speed_kias_")]
            public Speed_kias_ Speed_kias_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "speed_ktas_")]
            public Speed_ktas_ Speed_ktas_ { get; set; }

            /// <summary>
            /// mach_, vpa_ and bust_ are bare strings rather than m_rep wrappers, so their text
            /// sits directly in the element: &lt;mach_&gt;0.78&lt;/mach_&gt; gives "0.78".
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "mach_")]
            public string Mach_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "altitude_ft_")]
            public Altitude_ft_ Altitude_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "fuel_use_on_leg_")]
            public Fuel_use_on_leg_ Fuel_use_on_leg_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "time_on_leg_")]
            public Time_on_leg_ Time_on_leg_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "cummulative_fuel_consumed_")]
            public Cummulative_fuel_consumed_ Cummulative_fuel_consumed_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "overfly_time_")]
            public Overfly_time_ Overfly_time_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vpa_")]
            public string Vpa_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vsr_")]
            public Vsr_ Vsr_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "bust_")]
            public string Bust_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Declares no attributes, so attributes on an estimated_ element do not survive a read
        /// followed by a write.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "estimated_")]
        public class Estimated_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "speed_kias_")]
            public Speed_kias_ Speed_kias_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "speed_ktas_")]
            public Speed_ktas_ Speed_ktas_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "mach_")]
            public string Mach_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "altitude_ft_")]
            public Altitude_ft_ Altitude_ft_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "fuel_use_on_leg_")]
            public Fuel_use_on_leg_ Fuel_use_on_leg_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "time_on_leg_")]
            public Time_on_leg_ Time_on_leg_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "cummulative_fuel_consumed_")]
            public Cummulative_fuel_consumed_ Cummulative_fuel_consumed_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "overfly_time_")]
            public Overfly_time_ Overfly_time_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vpa_")]
            public string Vpa_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vsr_")]
            public Vsr_ Vsr_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "bust_")]
            public string Bust_ { get; set; }
        }

        /// <summary>
        /// An m_rep-only wrapper shared by Item, Leg and Preserved_ppos_ for their rnp_ member.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "rnp_")]
        public class Rnp_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Has the same shape as Lat_lon_, one px plus three attributes, under the
        /// recommended_navaid_ name.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "recommended_navaid_")]
        public class Recommended_navaid_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "px")]
            public Px Px { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Holds a FauxMagTrack plus ref_ with no attributes; Rho_, its neighbour in the leg types,
        /// is an m_rep wrapper.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "theta_")]
        public class Theta_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "FauxMagTrack")]
            public FauxMagTrack FauxMagTrack { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ref_")]
            public string Ref_ { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "rho_")]
        public class Rho_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Holds the leg fields when an item wraps them in a Leg element. Its members match those
        /// of Preserved_ppos_ and the matching block of Item one for one. There is no class_id,
        /// tracking_level or version member, only object_id.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "Leg")]
        public class Leg
        {

            /// <summary>
            /// Every member is optional on read, because an absent element just leaves null, so a
            /// Leg with only flag_ set deserialises without error.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "leg_cache_data_")]
            public Leg_cache_data_ Leg_cache_data_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "restriction_")]
            public Restriction_ Restriction_ { get; set; }

            /// <summary>
            /// The six flag strings are stored separately and are never parsed, so
            /// &lt;flag_&gt;3&lt;/flag_&gt; sets Flag_ to "3" and nothing else.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "flag_")]
            public string Flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "attr_flag_")]
            public string Attr_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "func_flag_")]
            public string Func_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type_flag_")]
            public string Type_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "special_flag_")]
            public string Special_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "approach_flag_")]
            public string Approach_flag_ { get; set; }

            /// <summary>
            /// lat_lon_ brings in a full Px, so a leg position can carry any of Px's airport,
            /// waypoint or frequency members.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "lat_lon_")]
            public Lat_lon_ Lat_lon_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "via_id_")]
            public string Via_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "actual_")]
            public Actual_ Actual_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "estimated_")]
            public Estimated_ Estimated_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rnp_")]
            public Rnp_ Rnp_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "obs_")]
            public string Obs_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vtf_")]
            public string Vtf_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "recommended_navaid_")]
            public Recommended_navaid_ Recommended_navaid_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "theta_")]
            public Theta_ Theta_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rho_")]
            public Rho_ Rho_ { get; set; }


            /// <summary>
            /// object_id is the only attribute captured on Leg; attributes such as class_id on a
            /// Leg element are dropped on read.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id")]
            public string Object_id { get; set; }
        }

        /// <summary>
        /// An m_rep-only wrapper read from Px's range_ element.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "range_")]
        public class Range_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "elevation_")]
        public class Elevation_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "var_")]
        public class Var_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "AngularDifference")]
            public AngularDifference AngularDifference { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ref_")]
            public string Ref_ { get; set; }
        }

        /// <summary>
        /// Has the same two children as Hdg_ and Theta_ and, like Theta_, declares no attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "loc_front_course_")]
        public class Loc_front_course_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "FauxMagTrack")]
            public FauxMagTrack FauxMagTrack { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "ref_")]
            public string Ref_ { get; set; }
        }

        /// <summary>
        /// The only measurement wrapper under Px that keeps class_id, tracking_level and version
        /// alongside m_rep.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "gs_inclination_")]
        public class Gs_inclination_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "dme_loc_")]
        public class Dme_loc_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "lat_")]
            public Lat_ Lat_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "lon_")]
            public Lon_ Lon_ { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "dme_elev_")]
        public class Dme_elev_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "dme_bias_")]
        public class Dme_bias_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "loc_displacement_")]
        public class Loc_displacement_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "tch_")]
        public class Tch_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        [System.Xml.Serialization.XmlRoot(ElementName = "course_width_at_tc_")]
        public class Course_width_at_tc_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Holds a list of item elements placed directly under wpt_list_ plus a count. Unlike
        /// Runway_map_ and Icao_list_, it has no item_version member.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "wpt_list_")]
        public class Wpt_list_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "count")]
            public string Count { get; set; }

            /// <summary>
            /// Each entry may hold flat leg fields, a nested Leg, or name_, rt_type_ and level_,
            /// since all share the one Item class; callers check which members are set.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "item")]
            public List<Item> Item { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Holds one wpt_list_ and the three attributes. When Route is the type given to
        /// XmlSerializer, its XmlRoot makes Route the expected document element.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "Route")]
        public class Route
        {

            /// <summary>
            /// Null if wpt_list_ is absent, so code reaching the waypoints through this property
            /// needs to check it before walking the list.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "wpt_list_")]
            public Wpt_list_ Wpt_list_ { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Holds one px with the three attributes; Ades_ holds the same px but declares no
        /// attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "adep_")]
        public class Adep_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "px")]
            public Px Px { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// A px holder without attributes, so attributes on an ades_ element do not survive a read
        /// followed by a write.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "ades_")]
        public class Ades_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "px")]
            public Px Px { get; set; }
        }

        /// <summary>
        /// The one list of plain strings: each item element's text becomes one entry, so
        /// &lt;item&gt;A&lt;/item&gt;&lt;item&gt;B&lt;/item&gt; gives "A" then "B", in document
        /// order.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "icao_list_")]
        public class Icao_list_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "count")]
            public string Count { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "item_version")]
            public string Item_version { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "item")]
            public List<string> Item { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// An m_rep-only wrapper shared by Toc_waypoint_after_, Clb100_waypoint_after_,
        /// Tod_waypoint_before_ and Next_step_after_.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "distance")]
        public class Distance
        {

            [System.Xml.Serialization.XmlElement(ElementName = "m_rep")]
            public string M_rep { get; set; }
        }

        /// <summary>
        /// Pairs an index string with a Distance; of the four index-and-distance types, only this
        /// one keeps attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "toc_waypoint_after_")]
        public class Toc_waypoint_after_
        {

            /// <summary>
            /// Index stays as text, and nothing here converts it to an integer or checks it against
            /// the length of any list.
            /// </summary>
            [System.Xml.Serialization.XmlElement(ElementName = "index")]
            public string Index { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "distance")]
            public Distance Distance { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "class_id")]
            public string Class_id { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "tracking_level")]
            public string Tracking_level { get; set; }

            [System.Xml.Serialization.XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Has the same index-and-distance shape as Toc_waypoint_after_ but declares no attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "clb100_waypoint_after_")]
        public class Clb100_waypoint_after_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "index")]
            public string Index { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "distance")]
            public Distance Distance { get; set; }
        }

        /// <summary>
        /// Has the same index-and-distance shape, bound to tod_waypoint_before_ and without
        /// attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "tod_waypoint_before_")]
        public class Tod_waypoint_before_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "index")]
            public string Index { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "distance")]
            public Distance Distance { get; set; }
        }

        /// <summary>
        /// The fourth index-and-distance type, which also has no attributes.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "next_step_after_")]
        public class Next_step_after_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "index")]
            public string Index { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "distance")]
            public Distance Distance { get; set; }
        }

        /// <summary>
        /// Holds a single px and no attributes, so fas_ is read as one wide Px or as null.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "fas_")]
        public class Fas_
        {

            [System.Xml.Serialization.XmlElement(ElementName = "px")]
            public Px Px { get; set; }

        }

        /// <summary>
        /// Declares the same members as Leg, bound to preserved_ppos_. None of Leg, Item and this
        /// class shares a base class, so an edit to the leg shape has to be made in all three.
        /// </summary>
        [System.Xml.Serialization.XmlRoot(ElementName = "preserved_ppos_")]
        public class Preserved_ppos_
        {
            [System.Xml.Serialization.XmlElement(ElementName = "leg_cache_data_")]
            public Leg_cache_data_ Leg_cache_data_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "restriction_")]
            public Restriction_ Restriction_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "flag_")]
            public string Flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "attr_flag_")]
            public string Attr_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "func_flag_")]
            public string Func_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "type_flag_")]
            public string Type_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "special_flag_")]
            public string Special_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "approach_flag_")]
            public string Approach_flag_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "lat_lon_")]
            public Lat_lon_ Lat_lon_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "via_id_")]
            public string Via_id_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "actual_")]
            public Actual_ Actual_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "estimated_")]
            public Estimated_ Estimated_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rnp_")]
            public Rnp_ Rnp_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "obs_")]
            public string Obs_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "vtf_")]
            public string Vtf_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "recommended_navaid_")]
            public Recommended_navaid_ Recommended_navaid_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "theta_")]
            public Theta_ Theta_ { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "rho_")]
            public Rho_ Rho_ { get; set; }


            /// <summary>
            /// As in Leg, object_id is the only attribute captured here.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute(AttributeName = "object_id")]
            public string Object_id { get; set; }
        }
    }
}
