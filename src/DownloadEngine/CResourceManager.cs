/*
 * Stores data resources keyed by their GetID string, supports lookup by ID or by ID plus port, and
 * walks the stored resources with one shared cursor.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.DownloadEngine
{
    public class CResourceManager
    {
        Dictionary<string, IDataResource> m_ResourceMap;
        Dictionary<string, IDataResource>.Enumerator m_ResourceMapIter;

        public CResourceManager()
        {
            m_ResourceMap = new Dictionary<string, IDataResource>();
        }

        public bool AddResource( IDataResource res )
        {
            // A second resource with an ID already stored is refused with false, and the stored
            // one is kept.
            if( m_ResourceMap.ContainsKey( res.GetID() ) )
            {
                return false;
            }

            m_ResourceMap.Add( res.GetID(), res );
            return true;
        }

        public void DelResource( IDataResource res )
        {
            IDataResource tRes = null;
            // Lookup is by ID, so the stored instance with that ID is the one released and
            // removed.
            if( m_ResourceMap.TryGetValue( res.GetID(), out tRes ) )
            {
                tRes.Release();
                m_ResourceMap.Remove( res.GetID() );
            }
        }

        public IDataResource FindResource( string resID )
        {
            IDataResource res = null;
            if( m_ResourceMap.TryGetValue( resID, out res ) )
            {
                return res;
            }

            return null;
        }

        public IDataResource FindResource( string ip, ushort port )
        {
            foreach( KeyValuePair<string, IDataResource> kvp in m_ResourceMap )
            {
                IDataResource res = kvp.Value;
                // This is a linear scan that compares the ID with ip through String.Compare, which
                // is culture-sensitive and case-sensitive.
                if( String.Compare( res.GetID(), ip ) == 0 && res.GetPort() == port )
                {
                    return res;
                }
            }

            return null;
        }

        public IDataResource GetFirstResource()
        {
            // The cursor is shared with GetNextResource, so starting a new walk resets any walk in
            // progress. Adding or removing resources makes the enumerator's MoveNext throw.
            m_ResourceMapIter = m_ResourceMap.GetEnumerator();
            m_ResourceMapIter.MoveNext();

            return m_ResourceMapIter.Current.Value;
        }

        public IDataResource GetNextResource()
        {
            if( m_ResourceMapIter.MoveNext() )
            {
                return m_ResourceMapIter.Current.Value;
            }

            return null;
        }

        public int GetResourceCount()
        {
            return m_ResourceMap.Count;
        }

        public void ClearAllResource()
        {
            // Unlike DelResource, this does not call Release on the removed resources.
            m_ResourceMap.Clear();
        }
    }
}
